// Stand-in for Windows' WMI service, used off Windows, where Mono's System.Management throws
// NotImplementedException on every query. It holds only the members HardwareInfo calls and
// answers the three query forms HardwareInfo sends from wmi.json in the application's folder:
//   SELECT * FROM C
//   SELECT * FROM C WHERE (P=n or P=n)
//   ASSOCIATORS OF {C.DeviceID='x'} WHERE AssocClass = A
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static JObject machine;
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(queryString, @"^ASSOCIATORS OF \{(\w+\.DeviceID='.*')\} WHERE AssocClass = (\w+)$", RegexOptions.IgnoreCase);
            if (match.Success)
                return new ManagementObjectCollection(Associators(match.Groups[1].Value, match.Groups[2].Value));

            match = Regex.Match(queryString, @"^SELECT \* FROM (\w+)(?: WHERE \((.*)\))?$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + queryString);

            IEnumerable<JObject> objects = Objects(match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                // Each condition is P=n; an object is kept when any of them holds.
                string[][] conditions = Regex.Split(match.Groups[2].Value, @"\s+or\s+", RegexOptions.IgnoreCase)
                                             .Select(c => c.Split('=').Select(s => s.Trim()).ToArray()).ToArray();
                objects = objects.Where(o => conditions.Any(c => String.Equals(o[c[0]]?.ToString(), c[1], StringComparison.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(objects);
        }

        // The objects at the other end of every association of class assocClass that holds the path.
        private static IEnumerable<JObject> Associators(string path, string assocClass)
        {
            foreach (JObject association in Objects(assocClass))
            {
                string antecedent = (string)association["Antecedent"], dependent = (string)association["Dependent"];
                if (String.Equals(antecedent, path, StringComparison.OrdinalIgnoreCase))
                    yield return Resolve(dependent);
                else if (String.Equals(dependent, path, StringComparison.OrdinalIgnoreCase))
                    yield return Resolve(antecedent);
            }
        }

        // C.DeviceID='x' gives the object of class C whose DeviceID is x.
        private static JObject Resolve(string path)
        {
            Match match = Regex.Match(path, @"^(\w+)\.DeviceID='(.*)'$");
            return Objects(match.Groups[1].Value).First(o => String.Equals((string)o["DeviceID"], match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<JObject> Objects(string className)
        {
            if (machine == null)
                machine = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json")));

            JArray objects = machine.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray;
            if (objects == null)
                throw new ArgumentException("Invalid class " + className);
            return objects.Cast<JObject>();
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<JObject> objects)
        {
            this.objects = objects.Select(o => new ManagementObject(o)).ToList();
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly JObject properties;

        internal ManagementObject(JObject properties)
        {
            this.properties = properties;
        }

        // As in WMI, a property the class does not have throws; one without a value gives null.
        public object this[string propertyName]
        {
            get
            {
                JValue value = properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) as JValue;
                if (value == null)
                    throw new ArgumentException("Not found: " + propertyName);
                return value.Value;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(properties); }
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly JObject properties;

        internal PropertyDataCollection(JObject properties)
        {
            this.properties = properties;
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return properties.Properties().Select(p => new PropertyData(p.Name, ((JValue)p.Value).Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
