// Stand-in for JulMar.Atapi (ATAPI.NET over the Cisco TSP): the TAPI lines, addresses and phones come from a lines file.
//
// Lines file: the environment variable TAPI_STANDIN_LINES gives its path (no variable or no file: TAPI is not
// there, Initialize throws, and the System.Management stand-in reports TapiSrv "Stopped"). One TAPI line a row:
//     <line name>|<permanent id>|<address>[,<address>...][|<phone info>]
//     Cisco Line: [SEP001122334455] (1001)|1001|1001|Cisco 7961
// Blank rows and rows starting with # are skipped. Line ids are the row order (0, 1, ...); each line has one
// associated phone of the same name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
                    f[2].Split(',').Select(a => a.Trim()).Where(a => a.Length > 0), f.Length > 3 ? f[3].Trim() : ""));
            }
            lines = found.ToArray();
            phones = lines.Select(l => l.Phone).ToArray();
            return true;
        }

        public void Shutdown()
        {
            foreach (TapiLine l in lines) l.Close();
            lines = new TapiLine[0];
            phones = new TapiPhone[0];
        }

        internal TapiAddress FindAddress(string number)
        {
            return lines.SelectMany(l => l.Addresses).FirstOrDefault(a => a.Address == number);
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

        internal TapiLine(TapiManager manager, int id, string name, int permanentId, IEnumerable<string> addresses, string phoneInfo)
        {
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
            var call = new TapiCall(this, CallOrigin.Outbound, CallReason.Direct, Address, "", "", "");
            call.Dial(address, 0);
            return call;
        }
    }
}
