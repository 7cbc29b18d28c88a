/*
 * Pairs a parse-result enum value with free-form debug text.
 */
using PrileRen.Enums;

namespace ObvoTor
{
    public interface IManifestResult
    {
        ManifestParseResults Result { get; }
        string DebugText { get; }
    }
}
