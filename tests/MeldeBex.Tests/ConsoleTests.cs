using System;
using System.IO;
using MeldeBex.Console;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// The console's commands, run through MeldeBexConsoleRunner as the program's start runs them,
    /// against the stand-ins that stubs/up starts.
    /// </summary>
    [Collection("WindowsState")]
    public class ConsoleTests
    {
        internal static string Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                MeldeBexConsoleRunner.Run(args);
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void VersionPrintsApplicationAndManifestVersions()
        {
            string manifest = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS"), "server", "ObvoTor.xml"));
            string output = Run("--version");
            Assert.Contains("Version: 2.5.10.0 - ", output);
            string manifestVersion = output.Substring(output.IndexOf(" - ") + 3).Trim();
            Assert.False(string.IsNullOrEmpty(manifestVersion));
            Assert.Contains(manifestVersion, manifest);
        }

        [Fact]
        public void EulaPrintsTheServedText()
        {
            string output = Run("e");
            Assert.Contains("Loading Eula...", output);
            Assert.Contains("END USER LICENSE AGREEMENT", output);
        }

        [Fact]
        public void NoArgumentsPrintsHelp()
        {
            string output = Run();
            Assert.Contains("Usage:", output);
            Assert.Contains("qi", output);
            Assert.Contains("adi", output);
        }
    }
}
