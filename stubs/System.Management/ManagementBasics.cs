// Stand-in for Windows (not part of the program): the small WMI types the program passes around
// (scope, path, options, query), with only the members it calls.
namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public enum PutType
    {
        UpdateOnly = 1,
        CreateOnly = 2,
        UpdateOrCreate = 3,
    }

    public class PutOptions
    {
        public PutType Type { get; set; } = PutType.UpdateOrCreate;
    }

    /// <summary>
    /// Only the local namespace root\cimv2 is kept.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            WmiStore.CheckNamespace(path);
        }
    }

    public class ManagementPath
    {
        internal string ClassName { get; }

        public ManagementPath(string path)
        {
            // "Win32_Printer" or "\\.\root\cimv2:Win32_Printer": the class follows the colon.
            ClassName = path.Substring(path.IndexOf(':') + 1);
        }
    }

    public class SelectQuery
    {
        public string QueryString { get; set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
