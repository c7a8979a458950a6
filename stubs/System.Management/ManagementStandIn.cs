/*
 * System.Management stand-in for GarraNor (stubs/, not part of the product).
 *
 * Mono's System.Management throws NotImplementedException on every call, and the Windows devices that the
 * service scans cannot be had off Windows. This library takes its place when GarraNor.Service is built off
 * Windows, with only the members that the service calls. It answers from one XML file per device, named by
 * its address (127.0.0.2.xml), in the folder that the environment variable WMI_STANDIN_DEVICES names:
 *
 *   <device>
 *     <credential Username="administrator" Password="..." Domain="LAB" />   (Domain: only with NTLMDOMAIN:LAB)
 *     <Win32_ComputerSystem><Name>LAB-WS01</Name></Win32_ComputerSystem>  (one element per class instance)
 *     <Win32_LogicalDisk><DeviceID>C:</DeviceID><DriveType type="UInt32">3</DriveType></Win32_LogicalDisk>
 *     <Win32_NetworkAdapterConfiguration>
 *       <IPAddress type="String[]">127.0.0.2</IPAddress><IPAddress type="String[]">0.0.0.0</IPAddress>
 *     </Win32_NetworkAdapterConfiguration>
 *   </device>
 *
 * A property's type attribute names its System type (String when left out); a String[] property gathers
 * every element of its name. WQL is run as SELECT fields FROM class [WHERE clause], the WHERE clause
 * evaluated by DataTable.Select.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string Message) : base(Message) { }
    }

    public class ManagementScope
    {
        private readonly string _Path;
        private readonly ConnectionOptions _Options;

        /** The device's file, once connected. */
        internal XElement Device { get; private set; }

        public ManagementScope() : this("\\\\localhost\\root\\cimv2", new ConnectionOptions()) { }

        public ManagementScope(string Path, ConnectionOptions Options)
        {
            _Path = Path;
            _Options = Options;
        }

        /**
         * Connects to the device that the path names: an address with no device file is a host without
         * WMI, and a credential that the file does not list is refused.
         */
        public void Connect()
        {
            string host = _Path.TrimStart('\\').Split('\\')[0];
            string file = Path.Combine(Environment.GetEnvironmentVariable("WMI_STANDIN_DEVICES") ?? ".", host + ".xml");
            if (!File.Exists(file))
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));

            XElement device = XElement.Load(file);
            bool accepted = device.Elements("credential").Any(c =>
                string.Equals((string)c.Attribute("Username"), _Options.Username, StringComparison.OrdinalIgnoreCase)
                && (string)c.Attribute("Password") == _Options.Password
                && (c.Attribute("Domain") == null || string.Equals("NTLMDOMAIN:" + (string)c.Attribute("Domain"), _Options.Authority, StringComparison.OrdinalIgnoreCase)));
            if (!accepted)
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            Device = device;
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; set; }

        public ObjectQuery(string QueryString)
        {
            this.QueryString = QueryString;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _Scope;
        private readonly ObjectQuery _Query;

        public ManagementObjectSearcher(ManagementScope Scope, ObjectQuery Query)
        {
            _Scope = Scope;
            _Query = Query;
        }

        public ManagementObjectCollection Get()
        {
            if (_Scope.Device == null)
                _Scope.Connect();
            return new ManagementObjectCollection(_Scope.Device, _Query.QueryString);
        }
    }

    /**
     * The query's results. As with WMI, the query runs while the results are read, and a query that WMI
     * refuses fails there.
     */
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly XElement _Device;
        private readonly string _Query;

        internal ManagementObjectCollection(XElement Device, string Query)
        {
            _Device = Device;
            _Query = Query;
        }

        public IEnumerator GetEnumerator()
        {
            Match query = Regex.Match(_Query, @"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!query.Success)
                throw new ManagementException("Invalid query");

            DataTable instances = Instances(query.Groups["class"].Value);
            string[] fields = query.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();
            if (fields.SequenceEqual(new[] { "*" }))
                fields = instances.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            if (fields.Any(f => !instances.Columns.Contains(f)))
                throw new ManagementException("Invalid query");

            DataRow[] rows;
            try
            {
                rows = instances.Select(query.Groups["where"].Success ? query.Groups["where"].Value : null);
            }
            catch (Exception ex) when (ex is EvaluateException || ex is SyntaxErrorException)
            {
                throw new ManagementException("Invalid query");
            }
            foreach (DataRow row in rows)
                yield return new ManagementObject(row, fields);
        }

        /** The instances of a class in the device's file, one row each. */
        private DataTable Instances(string ClassName)
        {
            List<XElement> instances = _Device.Elements().Where(e => string.Equals(e.Name.LocalName, ClassName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (instances.Count == 0)
                throw new ManagementException("Invalid class");

            DataTable table = new DataTable(ClassName);
            foreach (XElement property in instances.Elements())
                if (!table.Columns.Contains(property.Name.LocalName))
                    table.Columns.Add(property.Name.LocalName, Type.GetType("System." + ((string)property.Attribute("type") ?? "String"), true));
            foreach (XElement instance in instances)
            {
                DataRow row = table.NewRow();
                foreach (IGrouping<string, XElement> property in instance.Elements().GroupBy(e => e.Name.LocalName))
                {
                    DataColumn column = table.Columns[property.Key];
                    row[column] = column.DataType.IsArray
                        ? (object)property.Select(e => e.Value).ToArray()
                        : Convert.ChangeType(property.First().Value, column.DataType, CultureInfo.InvariantCulture);
                }
                table.Rows.Add(row);
            }
            return table;
        }
    }

    public class ManagementObject
    {
        private readonly DataRow _Row;
        private readonly string[] _Properties;

        internal ManagementObject(DataRow Row, string[] Properties)
        {
            _Row = Row;
            _Properties = Properties;
        }

        /** A selected property's value, or null where the instance has none. */
        public object this[string PropertyName]
        {
            get
            {
                if (!_Properties.Contains(PropertyName, StringComparer.OrdinalIgnoreCase))
                    throw new ManagementException("Not found");
                object value = _Row[PropertyName];
                return value == DBNull.Value ? null : value;
            }
        }
    }
}
