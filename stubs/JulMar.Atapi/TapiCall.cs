// Stand-in for JulMar.Atapi calls, as the Cisco TSP gives them (lines and the network input: see TapiManager.cs).
// Each call is one party's end; ends on lines raise NewCall and CallStateChanged, outside parties are ends without a line.
// A call to a line: caller Dialtone, Proceeding, then (the switch takes half a second) Ringback while the called end is
// Offering, Accepted; Answer connects both, Drop ends both (Disconnected, Idle). A call to a number no line holds goes
// out: Proceeding, Ringback, then Connected when the network answers (half a second later).
// Hold/Unhold; Redirect and BlindTransfer send the far end on (Redirecting = who sent it, Redirection = where);
// SetupTransfer/CompleteTransfer join the far ends of the two calls; SetupConference, CompleteTransferToConference and
// AddToConference make a conference call whose members are Conferenced; Park (directed, or non-directed returning a
// free park number) leaves the far end parked at the park number, shown OnHold on that number's Call Park DN line, and a
// call to the park number takes it back as a new Connected call (the dialing call goes Idle). GenerateDigits is written
// to the digits file. Caller, called, connected, redirecting and redirection numbers and names come from the numbers,
// the lines' display names and "Park Number".
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace JulMar.Atapi
{
    public enum CallState { None = 0, Idle = 1, Offering = 2, Accepted = 4, Dialtone = 8, Ringback = 0x20, Connected = 0x100, Proceeding = 0x200, OnHold = 0x400, Conferenced = 0x800, OnHoldPendingConference = 0x1000, OnHoldPendingTransfer = 0x2000, Disconnected = 0x4000 }
    [Flags] public enum MediaModes { None = 0, Unknown = 2, InteractiveVoice = 4, AutomatedVoice = 8 }
    [Flags] public enum LineInfoChangeTypes { None = 0, State = 1, Capabilities = 2, InUse = 4 }
    [Flags] public enum ForwardingModes { None = 0, Unconditional = 1 }
    [Flags] public enum ConnectModes { None = 0, Active = 1 }
    public enum Privilege { None = 0, Monitor = 2, Owner = 4 }
    public enum DigitModes { Pulse = 1, Dtmf = 2 }
    public enum CallReason { Direct = 1, Redirect = 0x40, Transfer = 0x100 }
    public enum CallOrigin { Outbound = 1, Internal = 2, External = 4 }

    public enum BearerModes { Voice = 1, Speech = 2 }

    public class MakeCallParams
    {
        public BearerModes BearerMode { get; set; } = BearerModes.Voice;
    }

    public class LineAddedEventArgs : EventArgs
    {
        public LineAddedEventArgs(TapiLine line) { Line = line; }
        public TapiLine Line { get; private set; }
    }

    public class LineInfoChangeEventArgs : EventArgs
    {
        public LineInfoChangeEventArgs(TapiLine line, LineInfoChangeTypes change) { Line = line; Change = change; }
        public TapiLine Line { get; private set; }
        public LineInfoChangeTypes Change { get; private set; }
    }

    public class NewCallEventArgs : EventArgs
    {
        public NewCallEventArgs(TapiCall call, Privilege privilege) { Call = call; Privilege = privilege; }
        public TapiCall Call { get; private set; }
        public Privilege Privilege { get; private set; }
    }

    public class CallStateEventArgs : EventArgs
    {
        public CallStateEventArgs(TapiCall call, CallState state, CallState old) { Call = call; CallState = state; OldCallState = old; }
        public TapiCall Call { get; private set; }
        public CallState CallState { get; private set; }
        public CallState OldCallState { get; private set; }
    }

    public class DeviceSpecificEventArgs : EventArgs { }

    public class CallFeatures
    {
        private readonly CallState s;
        internal CallFeatures(CallState state) { s = state; }
        public bool CanAnswer { get { return s == CallState.Offering || s == CallState.Accepted; } }
        public bool CanDrop { get { return s != CallState.Idle && s != CallState.None; } }
        public bool CanRedirect { get { return s == CallState.Offering || s == CallState.Accepted || s == CallState.Connected || s == CallState.OnHold; } }
        public bool CanHold { get { return s == CallState.Connected; } }
        public bool CanUnhold { get { return s == CallState.OnHold; } }
        public bool CanBlindTransfer { get { return s == CallState.Connected; } }
        public bool CanSetupTransfer { get { return s == CallState.Connected; } }
        public bool CanCompleteTransfer { get { return s == CallState.OnHoldPendingTransfer; } }
        public bool CanPark { get { return s == CallState.Connected; } }
    }

    internal class HCall : SafeHandle
    {
        internal HCall(int id) : base(IntPtr.Zero, true) { SetHandle(new IntPtr(id)); }
        public override bool IsInvalid { get { return handle == IntPtr.Zero; } }
        protected override bool ReleaseHandle() { handle = IntPtr.Zero; return true; }
    }

    public class TapiCall
    {
        private static readonly object Switch = new object();   // one switch: call changes happen one at a time
        private static int lastId;
        private readonly TapiManager manager;
        private readonly string number, name;   // this end's party
        private TapiCall peer;                  // the far end
        private TapiCall conference;            // the conference call this call belongs to (or is)
        private TapiCall parkShown;             // the call on the park line that shows this parked end
        private Timer timer;
        private bool ended;

        private TapiCall(TapiManager manager, TapiAddress address, string number, string name, CallOrigin origin, CallReason reason)
        {
            this.manager = manager;
            this.number = number;
            this.name = name ?? "";
            Id = Interlocked.Increment(ref lastId);
            CallHandle = new HCall(Id);
            Address = address;
            CallOrigin = origin;
            CallReason = reason;
            CallerId = CallerName = CalledId = CalledName = "";
            ConnectedId = ConnectedName = RedirectingId = RedirectingName = RedirectionId = RedirectionName = "";
            Privilege = address == null ? Privilege.None : address.Line.Privilege;
        }

        private TapiCall(TapiAddress address, CallOrigin origin, CallReason reason)
            : this(address.Line.Manager, address, address.Address, address.Line.DisplayName, origin, reason) { }

        internal static TapiCall Outbound(TapiAddress address)
        {
            lock (Switch)
            {
                var call = new TapiCall(address, CallOrigin.Outbound, CallReason.Direct);
                call.CallerId = call.number; call.CallerName = call.name;
                call.Start(CallState.Dialtone);
                return call;
            }
        }

        // An outside caller rings the line that holds 'to'.
        internal static void FromNetwork(TapiManager manager, string from, string fromName, string to)
        {
            lock (Switch)
            {
                if (manager.FindAddress(to) == null) return;
                var outside = new TapiCall(manager, null, from, fromName, CallOrigin.External, CallReason.Direct);
                outside.CallerId = from; outside.CallerName = outside.name; outside.CalledId = to;
                outside.Reach(to, CallReason.Direct, to);
            }
        }

        public int Id { get; private set; }
        public SafeHandle CallHandle { get; private set; }
        public TapiAddress Address { get; private set; }
        public TapiLine Line { get { return Address == null ? null : Address.Line; } }
        public CallState CallState { get; private set; }
        public CallFeatures Features { get { return new CallFeatures(CallState); } }
        public Privilege Privilege { get; set; }
        public CallOrigin CallOrigin { get; private set; }
        public CallReason CallReason { get; private set; }
        public string CallerId { get; private set; }
        public string CallerName { get; private set; }
        public string CalledId { get; private set; }
        public string CalledName { get; private set; }
        public string ConnectedId { get; private set; }
        public string ConnectedName { get; private set; }
        public string RedirectingId { get; private set; }
        public string RedirectingName { get; private set; }
        public string RedirectionId { get; private set; }
        public string RedirectionName { get; private set; }

        private void Start(CallState state)
        {
            if (Line != null) Line.Add(this);
            Set(state);
        }

        private void Set(CallState state)
        {
            CallState old = CallState;
            if (old == state) return;
            CallState = state;
            if (Line != null) Line.Changed(this, old);
        }

        private void Require(bool allowed, string what)
        {
            if (!allowed) throw new TapiException("LINEERR_INVALCALLSTATE: cannot " + what + " a call in state " + CallState);
        }

        private static void Link(TapiCall a, TapiCall b)
        {
            a.peer = b; b.peer = a;
            a.ConnectedId = b.number; a.ConnectedName = b.name;
            b.ConnectedId = a.number; b.ConnectedName = a.name;
        }

        private TapiCall Unlink()
        {
            TapiCall other = peer;
            peer = null;
            if (other != null) other.peer = null;
            return other;
        }

        private void SentOn(TapiCall by, string to)
        {
            RedirectingId = by.number; RedirectingName = by.name;
            RedirectionId = to; RedirectionName = manager.NameOf(to);
        }

        // This party (a caller, or a far end sent on) reaches 'to': a parked call there, a line that holds it, or the network.
        private void Reach(string to, CallReason reason, string calledId)
        {
            TapiCall parkedThere;
            if (manager.Parked.TryGetValue(to, out parkedThere) && Line != null)
            {
                // the switch clears the dialing call and connects the parked party to this address as a new call
                manager.Parked.Remove(to);
                parkedThere.parkShown?.Set(CallState.Idle);
                parkedThere.parkShown = null;
                Set(CallState.Idle);
                var back = new TapiCall(Address, parkedThere.Address == null ? CallOrigin.External : CallOrigin.Internal, CallReason.Redirect);
                back.CallerId = number; back.CallerName = name;
                back.CalledId = to; back.CalledName = back.RedirectingName = "Park Number";
                back.RedirectingId = to;
                back.RedirectionId = parkedThere.number; back.RedirectionName = parkedThere.name;
                Link(back, parkedThere);
                back.Start(CallState.Connected);
                return;
            }
            TapiAddress target = manager.FindAddress(to);
            if (target != null)
            {
                var called = new TapiCall(target, Address == null ? CallOrigin.External : CallOrigin.Internal, reason);
                called.CallerId = number; called.CallerName = name;
                called.CalledId = calledId; called.CalledName = manager.NameOf(calledId);
                called.RedirectingId = RedirectingId; called.RedirectingName = RedirectingName;
                called.RedirectionId = RedirectionId; called.RedirectionName = RedirectionName;
                peer = called; called.peer = this;
                called.Start(CallState.Offering);
                called.Set(CallState.Accepted);
                Set(CallState.Ringback);
                return;
            }
            var outside = new TapiCall(manager, null, to, "", CallOrigin.External, reason);
            peer = outside; outside.peer = this;
            Set(CallState.Ringback);
            After(() => { if (peer == outside && CallState == CallState.Ringback) { Link(this, outside); Set(CallState.Connected); } });
        }

        // The switch and the network take their time (half a second) to set up or answer a call.
        private void After(Action step)
        {
            timer = new Timer(_ => { lock (Switch) step(); }, null, 500, Timeout.Infinite);
        }

        public void Dial(string number, int countryCode)
        {
            lock (Switch)
            {
                Require(CallState == CallState.Dialtone, "dial");
                CalledId = number;
                CalledName = manager.NameOf(number);
                Set(CallState.Proceeding);
                After(() => { if (CallState == CallState.Proceeding) Reach(number, CallReason.Direct, number); });
            }
        }

        public void Answer()
        {
            lock (Switch)
            {
                Require(Features.CanAnswer, "answer");
                if (peer != null)
                {
                    Link(this, peer);
                    peer.Set(CallState.Connected);
                }
                Set(CallState.Connected);
            }
        }

        public void Drop()
        {
            lock (Switch)
            {
                Require(Features.CanDrop, "drop");
                End();
            }
        }

        private void End()
        {
            if (ended) return;
            ended = true;
            if (conference == this)
            {
                foreach (TapiCall member in manager.Lines.SelectMany(l => l.GetCalls()).Where(c => c.conference == this && c != this).ToList()) member.End();
            }
            else if (conference != null && conference.CallState != CallState.Idle
                && !manager.Lines.SelectMany(l => l.GetCalls()).Any(c => c.conference == conference && c != conference && c != this))
            {
                conference.End();   // the last member leaves: the conference call ends
            }
            foreach (string park in manager.Parked.Where(p => p.Value == this).Select(p => p.Key).ToList())
            {
                manager.Parked.Remove(park);   // a parked party hangs up
                parkShown?.Set(CallState.Idle);
            }
            TapiCall other = Unlink();
            Set(CallState.Disconnected);
            Set(CallState.Idle);
            if (other != null)
            {
                other.Set(CallState.Disconnected);
                other.End();
            }
        }

        public void Hold() { lock (Switch) { Require(Features.CanHold, "hold"); Set(CallState.OnHold); } }

        public void Unhold() { lock (Switch) { Require(Features.CanUnhold, "unhold"); Set(CallState.Connected); } }

        // The far end rings at 'number' instead; this end leaves (the called number stays the one first called).
        public void Redirect(string number, int countryCode)
        {
            lock (Switch)
            {
                Require(Features.CanRedirect, "redirect");
                SendOn(number, CallReason.Redirect, false);
            }
        }

        // The far end of a connected call is sent on to 'number'; this end leaves.
        public void BlindTransfer(string number, int countryCode)
        {
            lock (Switch)
            {
                Require(Features.CanBlindTransfer, "transfer");
                SendOn(number, CallReason.Transfer, true);
            }
        }

        private void SendOn(string to, CallReason reason, bool calledIsNew)
        {
            TapiCall other = Unlink();
            Set(CallState.Idle);
            if (other == null) return;
            other.SentOn(this, to);
            other.Reach(to, reason, calledIsNew ? to : other.CalledId == "" ? number : other.CalledId);
        }

        // Directed park: the far end waits at the park number; this end leaves.
        public void Park(string number)
        {
            lock (Switch)
            {
                Require(Features.CanPark, "park");
                ParkAt(number);
            }
        }

        // Non-directed park: the switch picks a free park number and gives it back.
        public string Park()
        {
            lock (Switch)
            {
                Require(Features.CanPark, "park");
                string number = manager.FreeParkNumber();
                ParkAt(number);
                return number;
            }
        }

        private void ParkAt(string park)
        {
            TapiCall parked = Unlink();
            Set(CallState.Idle);
            if (parked == null) return;
            manager.Parked[park] = parked;
            parked.SentOn(this, park);
            parked.ConnectedId = park; parked.ConnectedName = "Park Number";
            TapiAddress shown = manager.FindAddress(park);
            if (shown == null || !shown.Line.IsPark) return;
            var call = new TapiCall(shown, CallOrigin.Internal, CallReason.Redirect);
            call.CallerId = parked.number; call.CallerName = parked.name;
            call.CalledId = park; call.CalledName = "Park Number";
            call.ConnectedId = parked.number; call.ConnectedName = parked.name;
            call.SentOn(this, park);
            parked.parkShown = call;
            call.Start(CallState.OnHold);
        }

        // Consult call: this call waits (OnHoldPendingTransfer), the new call on the same address has dial tone.
        public TapiCall SetupTransfer(MakeCallParams param)
        {
            lock (Switch)
            {
                Require(Features.CanSetupTransfer, "transfer");
                Set(CallState.OnHoldPendingTransfer);
                return Outbound(Address);
            }
        }

        // The far ends of this call and of the consult call are joined; both of this side's calls leave.
        public void CompleteTransfer(TapiCall consultCall)
        {
            lock (Switch)
            {
                Require(Features.CanCompleteTransfer, "complete the transfer of");
                TapiCall a = Unlink(), b = consultCall.Unlink();
                consultCall.Set(CallState.Idle);
                Set(CallState.Idle);
                if (a == null || b == null) { a?.End(); b?.End(); return; }
                a.SentOn(this, b.number);
                b.SentOn(this, b.number);
                Link(a, b);
                bool ringing = b.CallState == CallState.Offering || b.CallState == CallState.Accepted;
                a.Set(ringing ? CallState.Ringback : CallState.Connected);
            }
        }

        public void CompleteTransferToConference(TapiCall consultCall)
        {
            lock (Switch)
            {
                Require(Features.CanCompleteTransfer, "conference");
                Join(consultCall);
            }
        }

        public void SetupConference(int numParties, MakeCallParams param, out TapiCall conferenceCall, TapiCall consultCall)
        {
            lock (Switch)
            {
                Require(CallState == CallState.Connected || CallState == CallState.OnHold, "conference");
                conferenceCall = Join(consultCall);
            }
        }

        public void AddToConference(TapiCall call)
        {
            lock (Switch)
            {
                if (conference == null) throw new TapiException("LINEERR_INVALCONFCALLHANDLE: call " + Id + " is not a conference");
                call.conference = conference;
                call.Set(CallState.Conferenced);
            }
        }

        // A conference call on this address; this call and the consult call become its members (their far ends stay on).
        private TapiCall Join(TapiCall consultCall)
        {
            var conf = new TapiCall(Address, CallOrigin.Outbound, CallReason.Direct);
            conf.CallerId = number; conf.CallerName = name;
            conf.conference = conference = conf;
            conf.Start(CallState.Connected);
            Set(CallState.Conferenced);
            if (consultCall != null)
            {
                consultCall.conference = conf;
                consultCall.Set(CallState.Conferenced);
            }
            return conf;
        }

        public void GenerateDigits(DigitModes mode, string digits, int duration)
        {
            lock (Switch)
            {
                Require(CallState == CallState.Connected, "send digits on");
                File.AppendAllText(manager.Digits, Id + "|" + number + "|" + ConnectedId + "|" + digits + "\n");
            }
        }
    }
}
