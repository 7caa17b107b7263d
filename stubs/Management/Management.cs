// Stand-in for System.Management used off Windows (answers from the WMI_STANDIN_FILE text file).
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }

        internal string Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }

        internal string QueryString { get; private set; }
    }

    public class EnumerationOptions
    {
        /// <summary>Kept for the callers' sake: reading the file never waits.</summary>
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        /// <summary>
        /// The options, timeout included, are ignored here, whereas System.Management applies them
        /// to the query.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wql.Run(scope.Path, query.QueryString));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    /// <summary>
    /// Unlike the System.Management class, this one has no indexer and no GetPropertyValue, so
    /// properties can only be read by walking Properties.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(PropertyDataCollection properties) { Properties = properties; }

        public PropertyDataCollection Properties { get; private set; }

        public void Dispose() { }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> items = new List<PropertyData>();

        internal void Add(string name, object value) { items.Add(new PropertyData(name, value)); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
