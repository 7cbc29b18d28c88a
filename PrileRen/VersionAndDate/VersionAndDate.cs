/*
 * Holds the build version as a compile-time string constant for other code.
 */
namespace VersionAndDate
{
    public class VersionAndDate
    {

        public const string DRADATIA_BUILD_VERSION = "2.1.22.0";
    }
}
