// Stand-in for System.Management (WMI access) on the simulated machine: a WMI object is a bag of named
// properties over the host object that backs it (a disk, a partition, a BCD store or object). The private
// members GetBaseObject and _wbemObject are the ones BCDGenerator reaches by reflection, as in the .NET Framework.
namespace System.Management
{
    using System.Collections.Generic;

    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate,
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
            Options = options;
        }

        public string Path { get; }
        public ConnectionOptions Options { get; }
    }

    /// <summary>A path that names one host object; its key finds the object again.</summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public override string ToString() => Path;
    }

    public class ManagementBaseObject
    {
        private object _wbemObject;
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ManagementBaseObject(object wbemObject = null)
        {
            _wbemObject = wbemObject;
        }

        /// <summary>The host object behind this WMI object.</summary>
        public object WbemObject => _wbemObject;

        public ManagementScope Scope { get; protected set; }

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set => _properties[propertyName] = value;
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!_properties.TryGetValue(propertyName, out var value))
            {
                throw new ManagementException("Not found: " + propertyName);
            }
            return value;
        }

        private static ManagementObject GetBaseObject(object wbemObject, ManagementScope scope)
        {
            return new ManagementObject(wbemObject) { Scope = scope };
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject()
        {
        }

        public ManagementObject(object wbemObject) : base(wbemObject)
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
