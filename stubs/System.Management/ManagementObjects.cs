// Stand-in for Windows (not part of the program): WMI objects, classes, searchers and their
// results, over the instances kept by WmiStore in the Windows stand-in state folder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        public string Name { get; }

        public object Value
        {
            get { return _owner[Name]; }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_owner, propertyName); }
        }

        public IEnumerator GetEnumerator()
        {
            return _owner.Values.Keys.Select(k => new PropertyData(_owner, k)).ToList().GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className, IDictionary<string, object> values)
        {
            ClassName = className;
            Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        internal string ClassName { get; }

        internal Dictionary<string, object> Values { get; }

        /// <summary>
        /// A property the instance does not hold reads as null, as an unset WMI property does.
        /// </summary>
        public object this[string propertyName]
        {
            get { return Values.TryGetValue(propertyName, out object value) ? value : null; }
            set { Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// The key the instance had when it was read, so that a Put after a rename finds it.
        /// </summary>
        private string _storedKey;

        internal ManagementObject(string className, IDictionary<string, object> values, string storedKey) : base(className, values)
        {
            _storedKey = storedKey;
        }

        public void Put(PutOptions options)
        {
            _storedKey = WmiStore.Put(this, _storedKey, options?.Type ?? PutType.UpdateOrCreate);
        }

        public void Delete()
        {
            WmiStore.Delete(ClassName, _storedKey ?? WmiStore.KeyOf(this));
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            return WmiStore.InvokeInstanceMethod(this, _storedKey, methodName, args);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(path.ClassName, new Dictionary<string, object>(), null)
        {
            WmiStore.CheckClass(path.ClassName);
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(ClassName, new Dictionary<string, object>(), null);
        }

        /// <summary>
        /// This stub gives an empty parameters object for any method name, while the library
        /// returns the method's declared in-parameters and throws for a method the class lacks.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object>());
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            uint result = WmiStore.InvokeClassMethod(ClassName, methodName, inParameters);
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object> { { "ReturnValue", result } });
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _objects.Count;
            }

            public void Reset()
            {
                _index = -1;
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            WmiStore.CheckNamespace(scope);
            _query = queryString;
        }

        /// <summary>
        /// The scope is ignored in this stub, while the library runs the query in the namespace the
        /// scope names.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _query = query.QueryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(WmiStore.Query(_query));
        }

        public void Dispose()
        {
        }
    }
}
