// Stand-in for System.Management (WMI): Mono's throws NotImplementedException; answers Win32_Service, Win32_BaseBoard and Win32_NetworkAdapterConfiguration from this machine.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementPath
    {
        public string Server { get; set; }
        public string NamespacePath { get; set; }
        public string RelativePath { get; set; }   // e.g. Win32_service.Name='TapiSrv'
    }

    public class ManagementBaseObject
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) { ClassName = className; }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object v;
            if (!Values.TryGetValue(propertyName, out v)) throw new ManagementException("Not found");
            return v;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className) : base(className) { }

        // Binds to the instance the path names (Class.Key='value').
        public ManagementObject(ManagementPath path) : base(Wmi.ClassOf(path.RelativePath))
        {
            var m = Regex.Match(path.RelativePath ?? "", @"^\s*(\w+)\.(\w+)\s*=\s*'([^']*)'\s*$");
            var found = m.Success ? Wmi.Select(m.Groups[1].Value, m.Groups[2].Value + " = '" + m.Groups[3].Value + "'").FirstOrDefault() : null;
            if (found == null) throw new ManagementException("Not found");
            foreach (var kv in found.Values) Values[kv.Key] = kv.Value;
        }

        // Win32_Service StartService/StopService with WMI's return codes: the stand-in starts and stops nothing.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var result = new ManagementBaseObject("__PARAMETERS");
            bool running = string.Equals(Values.ContainsKey("State") ? Values["State"] as string : null, "Running");
            if (methodName == "StartService") result.Values["ReturnValue"] = running ? 10u : 5u;      // already running / cannot accept control
            else if (methodName == "StopService") result.Values["ReturnValue"] = running ? 5u : 6u;   // cannot accept control / not active
            else throw new ManagementException("Invalid method");
            return result;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }
        public ManagementObjectSearcher(string scope, string queryString) { query = queryString; }

        // SELECT ... FROM <class> [WHERE <prop> = <value> [AND ...]]
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            return new ManagementObjectCollection(Wmi.Select(m.Groups[1].Value, m.Groups[2].Value).ToList());
        }
    }

    public class ManagementClass
    {
        private readonly string className;
        public ManagementClass(string path) { className = Wmi.ClassOf(path); }
        public ManagementObjectCollection GetInstances() { return new ManagementObjectCollection(Wmi.Select(className, "").ToList()); }
    }

    internal static class Wmi
    {
        // "root\cimv2:Win32_Service" or "Win32_Service.Name='x'" -> "Win32_Service"
        internal static string ClassOf(string path)
        {
            string p = path ?? "";
            if (p.Contains(":")) p = p.Substring(p.LastIndexOf(':') + 1);
            if (p.Contains(".")) p = p.Substring(0, p.IndexOf('.'));
            return p.Trim();
        }

        internal static IEnumerable<ManagementObject> Select(string className, string where)
        {
            var conditions = Regex.Matches(where ?? "", @"(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))", RegexOptions.IgnoreCase).Cast<Match>().ToList();
            return Instances(className).Where(o => conditions.All(c =>
            {
                object v;
                if (!o.Values.TryGetValue(c.Groups[1].Value, out v) || v == null) return false;
                string want = c.Groups[2].Success ? c.Groups[2].Value : c.Groups[3].Success ? c.Groups[3].Value : c.Groups[4].Value;
                return string.Equals(v.ToString(), want, StringComparison.OrdinalIgnoreCase);
            }));
        }

        private static IEnumerable<ManagementObject> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_service":
                    // TapiSrv is the TAPI stand-in: running when its lines file (env TAPI_STANDIN_LINES) is there.
                    string lines = Environment.GetEnvironmentVariable("TAPI_STANDIN_LINES");
                    var svc = new ManagementObject("Win32_Service");
                    svc.Values["Name"] = "TapiSrv";
                    svc.Values["DisplayName"] = "Telephony";
                    svc.Values["State"] = !string.IsNullOrEmpty(lines) && File.Exists(lines) ? "Running" : "Stopped";
                    svc.Values["Started"] = (string)svc.Values["State"] == "Running";
                    yield return svc;
                    break;
                case "win32_baseboard":
                    var board = new ManagementObject("Win32_BaseBoard");
                    board.Values["SerialNumber"] = Dmi("board_serial") ?? Read("/etc/machine-id");
                    board.Values["Manufacturer"] = Dmi("board_vendor");
                    board.Values["Product"] = Dmi("board_name");
                    yield return board;
                    break;
                case "win32_networkadapterconfiguration":
                    int index = 0;
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    {
                        var a = new ManagementObject("Win32_NetworkAdapterConfiguration");
                        byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                        var ips = nic.GetIPProperties().UnicastAddresses.Select(u => u.Address.ToString()).ToArray();
                        a.Values["Index"] = (uint)index++;
                        a.Values["Description"] = nic.Description;
                        a.Values["MACAddress"] = mac.Length == 0 || mac.All(b => b == 0) ? null : string.Join(":", mac.Select(b => b.ToString("X2")));
                        a.Values["IPAddress"] = ips.Length == 0 ? null : ips;
                        a.Values["IPEnabled"] = ips.Length > 0 && nic.OperationalStatus == OperationalStatus.Up;
                        yield return a;
                    }
                    break;
            }
        }

        private static string Dmi(string name) { return Read("/sys/class/dmi/id/" + name); }

        private static string Read(string file)
        {
            try { string s = File.ReadAllText(file).Trim(); return s.Length == 0 ? null : s; }
            catch { return null; }
        }
    }
}
