/*
 * Read-only scan manager details: a name, connect argument strings, a required Version and x86 and
 * x64 driver strings.
 */
using System;

namespace ObvoTor
{
    public interface IScanManagerInfo
    {
        string Name { get; }
        string ConnectScanQueryArguments { get; }
        string ConnectScanAddArguments { get; }
        Version VersionRequired { get; }
        string ConnectScanKey { get; }
        string X86Driver { get; }
        string X64Driver { get; }
    }
}
