/*
 * Mutable scanner record holding installed and required Version values, an installed flag, a
 * source XElement and debug text.
 */
using System;
using System.Xml.Linq;

namespace ObvoTor
{
    public interface IScannerInfo
    {
        string Name { get; set; }
        Version VersionInstalled { get; set; }
        Version VersionRequired { get; set; }
        string Executable { get; set; }
        bool IsInstalled { get; set; }
        XElement Source { get; set; }
        string DebugText { get; set; }
    }
}
