// Stand-in for JulMar.Atapi (ATAPI.NET over the Cisco TSP): the TAPI lines, addresses and phones come from a lines file,
// and the calls on them (TapiCall.cs) take the states, parties and features that the Cisco TSP gives.
//
// Lines file: the environment variable TAPI_STANDIN_LINES gives its path (no variable or no file: TAPI is not
// there, Initialize throws, and the System.Management stand-in reports TapiSrv "Stopped"). One TAPI line a row:
//     <line name>|<permanent id>|<address>[,<address>...][|<phone info>[|<display name>]]
//     Cisco Line: [SEP001122334455] (1001)|1001|1001|Cisco 7961|John Smith
// Blank rows and rows starting with # are skipped. Line ids are the row order (0, 1, ...); each line has one
// associated phone of the same name. The display name is the line's caller-ID name (CUCM gives none when the line
// has none). A line whose name holds "CtiPark" is a Call Park DN line: its address is a park number, its parked
// calls show on it (OnHold), and non-directed Park takes the first free one.
//
// The network (the stand-in's own input): rows appended to the file "<lines file>.calls" while the lines are up,
//     <from number>|<from name>|<to number>
// are calls as the switch sees them, read every 200 ms. A from number that a line holds is that phone's user dialing
// the to number (MakeCall without the application); any other from number is an outside caller ringing the line that
// holds the to number (no line holds it: the network sends the call elsewhere and nothing happens here).
// Digits sent on a call (GenerateDigits) are appended to "<lines file>.digits" as "<call id>|<from>|<to>|<digits>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace JulMar.Atapi
{
    public class TapiException : Exception
    {
        public TapiException(string message) : base(message) { }
    }

    public class TapiManager
    {
        private readonly string appName;
        private TapiLine[] lines = new TapiLine[0];
        private TapiPhone[] phones = new TapiPhone[0];
        private readonly Dictionary<string, TapiCall> parked = new Dictionary<string, TapiCall>();
        private string network;
        private long networkRead;
        private Timer networkTimer;
        private readonly object reading = new object();

        public TapiManager(string appName) { this.appName = appName; }

        public event EventHandler<LineAddedEventArgs> LineAdded;
        public event EventHandler<LineInfoChangeEventArgs> LineChanged;
        public event EventHandler<NewCallEventArgs> NewCall;
        public event EventHandler<EventArgs> ReinitRequired;

        public TapiLine[] Lines { get { return lines; } }
        public TapiPhone[] Phones { get { return phones; } }

        public bool Initialize()
        {
            string file = Environment.GetEnvironmentVariable("TAPI_STANDIN_LINES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new TapiException("lineInitializeEx failed: no TAPI lines file (TAPI_STANDIN_LINES=" + file + ")");
            var found = new List<TapiLine>();
            foreach (string row in File.ReadAllLines(file).Select(r => r.Trim()).Where(r => r.Length > 0 && !r.StartsWith("#")))
            {
                string[] f = row.Split('|');
                if (f.Length < 3) throw new TapiException("lines file: bad row '" + row + "'");
                found.Add(new TapiLine(this, found.Count, f[0].Trim(), int.Parse(f[1].Trim()),
                    f[2].Split(',').Select(a => a.Trim()).Where(a => a.Length > 0), f.Length > 3 ? f[3].Trim() : "", f.Length > 4 ? f[4].Trim() : ""));
            }
            lines = found.ToArray();
            phones = lines.Select(l => l.Phone).ToArray();
            Digits = file + ".digits";
            network = file + ".calls";
            networkRead = File.Exists(network) ? new FileInfo(network).Length : 0;
            networkTimer?.Dispose();
            networkTimer = new Timer(_ => ReadNetwork(), null, 200, 200);
            return true;
        }

        internal string Digits { get; private set; }

        // New rows of the network file: phone users dialing, outside callers ringing the lines.
        private void ReadNetwork()
        {
            lock (reading)
            {
                string text;
                try
                {
                    if (!File.Exists(network) || new FileInfo(network).Length <= networkRead) return;
                    using (var stream = new FileStream(network, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Seek(networkRead, SeekOrigin.Begin);
                        text = new StreamReader(stream).ReadToEnd();
                    }
                }
                catch (IOException) { return; }
                text = text.Substring(0, text.LastIndexOf('\n') + 1);
                networkRead += System.Text.Encoding.UTF8.GetByteCount(text);
                foreach (string[] f in text.Split('\n').Select(r => r.Trim().Split('|')).Where(f => f.Length == 3))
                {
                    TapiAddress from = FindAddress(f[0].Trim());
                    if (from != null) from.Dial(f[2].Trim());
                    else TapiCall.FromNetwork(this, f[0].Trim(), f[1].Trim(), f[2].Trim());
                }
            }
        }

        public void Shutdown()
        {
            networkTimer?.Dispose();
            networkTimer = null;
            foreach (TapiLine l in lines) l.Close();
            lines = new TapiLine[0];
            phones = new TapiPhone[0];
        }

        internal TapiAddress FindAddress(string number)
        {
            return lines.SelectMany(l => l.Addresses).FirstOrDefault(a => a.Address == number);
        }

        // The caller-ID name the switch gives a number: a line's display name, "Park Number" for a park number.
        internal string NameOf(string number)
        {
            TapiAddress a = FindAddress(number);
            if (parked.ContainsKey(number) || (a != null && a.Line.IsPark)) return "Park Number";
            return a == null ? "" : a.Line.DisplayName;
        }

        internal Dictionary<string, TapiCall> Parked { get { return parked; } }

        internal string FreeParkNumber()
        {
            TapiAddress a = lines.Where(l => l.IsPark).SelectMany(l => l.Addresses).FirstOrDefault(p => !parked.ContainsKey(p.Address));
            if (a == null) throw new TapiException("LINEERR_OPERATIONFAILED: no free park number");
            return a.Address;
        }

        internal void OnNewCall(TapiCall call)
        {
            NewCall?.Invoke(this, new NewCallEventArgs(call, call.Privilege));
        }
    }

    public class TapiPhone
    {
        internal TapiPhone(string name, string phoneInfo) { Name = name; Capabilities = new PhoneCapabilities { PhoneInfo = phoneInfo }; }
        public string Name { get; private set; }
        public PhoneCapabilities Capabilities { get; private set; }
    }

    public class PhoneCapabilities
    {
        public string PhoneInfo { get; internal set; }
    }

    public class LineCapabilities
    {
        public MediaModes MediaModes { get { return MediaModes.InteractiveVoice | MediaModes.AutomatedVoice; } }
        public string ProviderInfo { get { return "Cisco TSP"; } }
    }

    public class LineStatus
    {
        public bool MessageWaitingLampState { get; internal set; }
    }

    public class TapiLine
    {
        private readonly List<TapiCall> calls = new List<TapiCall>();

        internal TapiLine(TapiManager manager, int id, string name, int permanentId, IEnumerable<string> addresses, string phoneInfo, string displayName)
        {
            DisplayName = displayName;
            Manager = manager;
            Id = id;
            Name = name;
            PermanentId = permanentId;
            Addresses = addresses.Select((a, i) => new TapiAddress(this, i, a)).ToArray();
            Phone = new TapiPhone(name, phoneInfo);
        }

        internal TapiManager Manager { get; private set; }
        internal TapiPhone Phone { get; private set; }
        internal Privilege Privilege { get; private set; }
        internal string DisplayName { get; private set; }
        internal bool IsPark { get { return Name.Contains("CtiPark"); } }

        public int Id { get; private set; }
        public int PermanentId { get; private set; }
        public string Name { get; private set; }
        public TapiAddress[] Addresses { get; private set; }
        public LineCapabilities Capabilities { get; } = new LineCapabilities();
        public LineStatus Status { get; } = new LineStatus();
        public bool IsOpen { get; private set; }

        public event EventHandler<CallStateEventArgs> CallStateChanged;
        public event EventHandler<DeviceSpecificEventArgs> DeviceSpecific;

        public void Open(MediaModes mediaModes) { IsOpen = true; Privilege = Privilege.Owner; }
        public void Monitor() { IsOpen = true; Privilege = Privilege.Monitor; }
        public void Close() { IsOpen = false; Privilege = Privilege.None; }

        // The Cisco TSP's device-specific extensions: the stand-in sends no device-specific events.
        public void NegotiateExtensions(int lowVersion, int highVersion, EventHandler<DeviceSpecificEventArgs> handler)
        {
            DeviceSpecific += handler;
        }

        public TapiPhone GetAssociatedPhone() { return Phone; }

        public TapiCall[] GetCalls() { lock (calls) return calls.ToArray(); }

        public int TotalCallCount { get { lock (calls) return calls.Count; } }

        public TapiCall MakeCall(string address) { return Addresses[0].MakeCall(address); }

        internal void Add(TapiCall call)
        {
            lock (calls) calls.Add(call);
            if (IsOpen) Manager.OnNewCall(call);
        }

        internal void Changed(TapiCall call, CallState old)
        {
            if (call.CallState == CallState.Idle) lock (calls) calls.Remove(call);
            if (IsOpen) CallStateChanged?.Invoke(this, new CallStateEventArgs(call, call.CallState, old));
        }
    }

    public class AddressCapabilities
    {
        public ForwardingModes SupportedForwardingModes { get { return ForwardingModes.Unconditional; } }
        public ConnectModes SupportedConnectModes { get { return ConnectModes.Active; } }
    }

    public class TapiAddress
    {
        internal TapiAddress(TapiLine line, int id, string address) { Line = line; Id = id; Address = address; }

        public TapiLine Line { get; private set; }
        public int Id { get; private set; }
        public string Address { get; private set; }
        public AddressCapabilities Capabilities { get; } = new AddressCapabilities();

        public TapiCall MakeCall(string address)
        {
            if (!Line.IsOpen || Line.Privilege != Privilege.Owner) throw new TapiException("LINEERR_OPERATIONUNAVAIL: line is not open as owner");
            return Dial(address);
        }

        // A call from this address to 'number' (the application's MakeCall, or the phone's user dialing).
        internal TapiCall Dial(string number)
        {
            TapiCall call = TapiCall.Outbound(this);
            call.Dial(number, 0);
            return call;
        }
    }
}
