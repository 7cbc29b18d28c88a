/*
 * Settable name, package path and version strings for a store app.
 */
namespace ObvoTor
{
    public interface IStoreApp
    {
        string Name { get; set; }
        string PackagePath { get; set; }
        string AppVersion { get; set; }
    }
}
