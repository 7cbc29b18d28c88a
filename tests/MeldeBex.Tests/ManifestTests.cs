/*
 * Loads XManifest from a file path or URL placed in the OBVOTOR variable and checks what it
 * answers: the parse result, the manifest version, model lookups in both directions, and which
 * versioned nodes it picks. OBVOTOR is process-wide, so LoadFrom sets it only around the
 * constructor call and restores it in a finally block. That works because the manifest is read
 * while the object is constructed. The Manifest collection keeps these tests from running at the
 * same time.
 */
using System;
using System.IO;
using ObvoTor;
using PrileRen.Enums;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// OBVOTOR is process-wide, so these tests share one collection and restore it.
    /// </summary>
    [Collection("Manifest")]
    public class ManifestTests
    {
        /// <summary>
        /// Holds the two model entries that AssertAnswers looks up; LoadWith inserts extra nodes
        /// just before the Models element.
        /// </summary>
        private const string ManifestXml =
            "<ObvoTor>" +
            "<ManifestVersion>v1.16</ManifestVersion>" +
            "<BaseDirGraphics>./graphics/</BaseDirGraphics>" +
            "<Models>" +
            "<Model><Name>Talrira 100</Name><SysObjectIds><string>1.3.6.1.4.1.253.8.62.1.1</string></SysObjectIds></Model>" +
            "<Model><Name>Talrira 200</Name><SysObjectIds><string>1.3.6.1.4.1.253.8.62.1.2</string></SysObjectIds></Model>" +
            "</Models>" +
            "</ObvoTor>";

        private static XManifest LoadFrom(string source)
        {
            string saved = Environment.GetEnvironmentVariable("OBVOTOR");
            try
            {
                Environment.SetEnvironmentVariable("OBVOTOR", source);
                return new XManifest(new Version(1, 0, 0, 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBVOTOR", saved);
            }
        }

        private static XManifest LoadWith(string nodes)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The file is deleted as soon as the constructor returns, so every answer checked
            // afterwards comes from what was read during construction.
            File.WriteAllText(file, ManifestXml.Replace("<Models>", nodes + "<Models>"));
            try
            {
                return LoadFrom(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static void AssertAnswers(XManifest manifest)
        {
            Assert.Equal(ManifestParseResults.Success, manifest.GetManifestResult().Result);
            Assert.Equal("v1.16", manifest.ManifestVersion);
            // Looks up first by SysObjectId with a null name, then by name with a null id. The id
            // ending .2 gives the second model's name, and the first model's name gives back the
            // id ending .1.
            Assert.Equal("Talrira 200", manifest.GetNameFromModelDefinition(manifest.GetPrinterDefinitionForModel("1.3.6.1.4.1.253.8.62.1.2", null)));
            Assert.Equal("1.3.6.1.4.1.253.8.62.1.1", manifest.GetSysObjectIdsFromModelDefinition(manifest.GetPrinterDefinitionForModel(null, "Talrira 100")));
        }

        [Fact]
        public void LoadsManifestFromFileNamedInObvotor()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, ManifestXml);
            try
            {
                AssertAnswers(LoadFrom(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadsManifestFromLoopbackAddressInObvotor()
        {
            using (var server = new LoopbackHttpServer(ManifestXml))
            {
                AssertAnswers(LoadFrom(server.Url + "ObvoTor.xml"));
            }
        }

        [Fact]
        public void SkipsDesktopAndExtensionNodesForAnotherOsType()
        {
            var manifest = LoadWith(
                "<DesktopApplication64 ostype=\"7\" version=\"1.0.0.0\">old64.msi</DesktopApplication64>" +
                "<DesktopApplication64 version=\"2.0.0.0\">new64.msi</DesktopApplication64>" +
                "<DesktopApplication32 ostype=\"7\" version=\"1.0.0.0\">old32.msi</DesktopApplication32>" +
                "<DesktopApplication32 version=\"2.0.0.0\">new32.msi</DesktopApplication32>" +
                "<PSAExtensionINF ostype=\"7\" version=\"1.0.0.0\">old.zip</PSAExtensionINF>" +
                "<PSAExtensionINF version=\"2.0.0.0\">new.zip</PSAExtensionINF>");
            Assert.Equal("2.0.0.0", manifest.GetDesktopVersion());
            Assert.Equal("2.0.0.0", manifest.GetPSAExtensionINFVersion());
        }

        [Fact]
        public void AllowsIppQueueInstallForXpseNodeWithoutMinOs()
        {
            // The XPSEx64 node carries no minimum-OS attribute, and IPP queue installation is
            // still reported as supported.
            var manifest = LoadWith("<XPSEx64 version=\"1.0.0.0\">store.msix</XPSEx64>");
            Assert.True(manifest.GetIPPQueueInstallationSupportStatus());
        }

        [Fact]
        public void ReportsFailedManifestWhenNothingAnswers()
        {
            // FreePort returns a port that had no listener when probed, so the request finds
            // nothing and the load ends as FailedLocalManifest.
            var manifest = LoadFrom($"http://127.0.0.1:{LoopbackHttpServer.FreePort()}/ObvoTor.xml");
            Assert.Equal(ManifestParseResults.FailedLocalManifest, manifest.GetManifestResult().Result);
        }
    }
}
