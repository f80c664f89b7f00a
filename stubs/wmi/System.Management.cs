// Stand-in for Windows' WMI (System.Management), which Mono only has as a shell that throws
// NotImplementedException. It has only the members the program calls. It answers
// "SELECT ... FROM Win32_LogicalDisk" in root\cimv2 from a description of the disks these machines
// lack (disks.json beside this assembly, or the file named by WMI_STUB_DISKS) joined with the live
// mount table: one logical disk per described volume that is mounted now, related to its partition
// (Win32_DiskPartition) and that to its disk (Win32_DiskDrive). A volume is named by its mount point
// or by its mount source; the source of a loop mount is its image file. Other namespaces and
// classes answer as where no provider is installed (InvalidNamespace, InvalidClass).
// The project builds it delay-signed with the public key of Mono's System.Management.dll, and
// stubs/start.sh puts its folder first on MONO_PATH, so Mono loads it instead of its own.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public enum ManagementStatus
    {
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode) : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path)
        {
            this.path = path;
        }

        internal string Namespace => Regex.Replace(path, @"^\\\\[^\\]+\\", "").ToLowerInvariant();

        public void Connect()
        {
            if (Namespace != @"root\cimv2" && Namespace != @"root\wmi")
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace);
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; }
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString)
            : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(queryString), new EnumerationOptions())
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            scope.Connect();
            Match match = Regex.Match(query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (scope.Namespace != @"root\cimv2" || !match.Groups[1].Value.Equals("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException(ManagementStatus.InvalidClass);
            }
            return new ManagementObjectCollection(DescribedDisks.LogicalDisks());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items)
        {
            this.items = items.ToList();
        }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(items);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current => items[position];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++position < items.Count;

            public void Reset() => position = -1;

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            Properties = new PropertyDataCollection(values);
        }

        public object this[string propertyName] => Properties[propertyName].Value;

        public PropertyDataCollection Properties { get; }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string relatedClass;
        private readonly ManagementObject related;

        internal ManagementObject(IDictionary<string, object> values, string relatedClass = "", ManagementObject related = null) : base(values)
        {
            this.relatedClass = relatedClass;
            this.related = related;
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(related != null && relatedClass.Equals(this.relatedClass, StringComparison.OrdinalIgnoreCase)
                ? new[] { related }
                : new ManagementBaseObject[0]);
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly IDictionary<string, object> values;

        internal PropertyDataCollection(IDictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyData this[string propertyName] => values.TryGetValue(propertyName, out object value)
            ? new PropertyData(propertyName, value)
            : throw new KeyNotFoundException("Not found: " + propertyName);

        public IEnumerator GetEnumerator() => values.Select(p => new PropertyData(p.Key, p.Value)).GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>
    /// The disk description joined with /proc/self/mounts. Each disk has the Win32_DiskDrive fields
    /// Model, SerialNumber, Index, InterfaceType, MediaType and PNPDeviceID, and its Volume: a mount
    /// point, or a mount source (a device or, for a loop mount, the image file; "~/" is HOME).
    /// </summary>
    internal static class DescribedDisks
    {
        private static readonly string[] DiskFields = { "Model", "SerialNumber", "Index", "InterfaceType", "MediaType", "PNPDeviceID" };

        internal static IEnumerable<ManagementObject> LogicalDisks()
        {
            string file = Environment.GetEnvironmentVariable("WMI_STUB_DISKS");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(DescribedDisks).Assembly.Location), "disks.json");
            }
            var mounts = Mounts();
            foreach (var disk in new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file)))
            {
                string volume = disk["Volume"].ToString();
                if (volume.StartsWith("~/", StringComparison.Ordinal))
                {
                    volume = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", volume.Substring(2));
                }
                string[] mount = mounts.FirstOrDefault(m => m[0] == volume) ?? mounts.FirstOrDefault(m => m[1] == volume);
                if (mount == null) continue;

                var drive = DiskFields.ToDictionary(f => f, f => disk.TryGetValue(f, out object v) ? v : null, StringComparer.OrdinalIgnoreCase);
                drive["DeviceID"] = @"\\.\PHYSICALDRIVE" + drive["Index"];
                var partition = new ManagementObject(Values("DeviceID", "Disk #" + drive["Index"] + ", Partition #0"), "Win32_DiskDrive", new ManagementObject(drive));
                yield return new ManagementObject(Values("DeviceID", mount[0].TrimEnd('\\')), "Win32_DiskPartition", partition);
            }
        }

        private static Dictionary<string, object> Values(string name, object value)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [name] = value };
        }

        /// <summary>
        /// Mount point and source of each mount, in the order of the mount table; the octal escapes
        /// of /proc/self/mounts (\040 for a space, \134 for a backslash) are decoded, and a loop
        /// device's source is its backing file.
        /// </summary>
        private static List<string[]> Mounts()
        {
            var result = new List<string[]>();
            foreach (string line in File.ReadAllLines("/proc/self/mounts"))
            {
                string[] fields = line.Split(' ');
                if (fields.Length < 2) continue;
                string source = Unescape(fields[0]);
                Match loop = Regex.Match(source, @"^/dev/(loop\d+)$");
                string backing = loop.Success ? "/sys/block/" + loop.Groups[1].Value + "/loop/backing_file" : "";
                if (backing.Length > 0 && File.Exists(backing))
                {
                    source = File.ReadAllText(backing).TrimEnd('\n');
                }
                result.Add(new[] { Unescape(fields[1]), source });
            }
            return result;
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
        }
    }
}
