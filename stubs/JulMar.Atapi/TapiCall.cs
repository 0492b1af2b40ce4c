// Stand-in for JulMar.Atapi calls: calls between the lines of the lines file (see TapiManager.cs), with TAPI's call states and events.
// Answer/Drop/Hold/Unhold/Redirect/BlindTransfer/Dial connect the two ends; Park, transfer and conference calls are
// plain state changes on this side (the TAPI issue finishes them).
using System;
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
        public bool CanRedirect { get { return s == CallState.Offering || s == CallState.Accepted; } }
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
        private static int lastId;
        private TapiCall peer;   // the other end, when it is a line of the lines file

        internal TapiCall(TapiAddress address, CallOrigin origin, CallReason reason, string callerId, string callerName, string calledId, string calledName)
        {
            Id = Interlocked.Increment(ref lastId);
            CallHandle = new HCall(Id);
            Address = address;
            CallOrigin = origin;
            CallReason = reason;
            CallerId = callerId; CallerName = callerName; CalledId = calledId; CalledName = calledName;
            ConnectedId = ConnectedName = RedirectingId = RedirectingName = RedirectionId = RedirectionName = "";
            Privilege = address.Line.Privilege;
            CallState = origin == CallOrigin.Outbound ? CallState.Dialtone : CallState.Offering;
            address.Line.Add(this);
        }

        public int Id { get; private set; }
        public SafeHandle CallHandle { get; private set; }
        public TapiAddress Address { get; private set; }
        public TapiLine Line { get { return Address.Line; } }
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

        private void Set(CallState state)
        {
            CallState old = CallState;
            if (old == state) return;
            CallState = state;
            Line.Changed(this, old);
        }

        private void Require(bool allowed, string what)
        {
            if (!allowed) throw new TapiException("LINEERR_INVALCALLSTATE: cannot " + what + " a call in state " + CallState);
        }

        // Offers a call from 'from' to the line that has 'number'; false when no line has it (an outside number).
        private static bool Offer(TapiCall from, string number, CallReason reason, string redirectingId)
        {
            TapiAddress target = from.Line.Manager.FindAddress(number);
            if (target == null) return false;
            var call = new TapiCall(target, CallOrigin.Internal, reason, from.Address.Address, "", number, "");
            call.RedirectingId = redirectingId ?? "";
            call.RedirectionId = redirectingId == null ? "" : number;
            call.peer = from;
            from.peer = call;
            from.CalledId = number;
            from.Set(CallState.Ringback);
            return true;
        }

        public void Dial(string number, int countryCode)
        {
            Require(CallState == CallState.Dialtone, "dial");
            CalledId = number;
            Set(CallState.Proceeding);
            Offer(this, number, CallReason.Direct, null);
        }

        public void Answer()
        {
            Require(Features.CanAnswer, "answer");
            if (peer != null)
            {
                peer.ConnectedId = Address.Address;
                ConnectedId = peer.Address.Address;
                peer.Set(CallState.Connected);
            }
            Set(CallState.Connected);
        }

        public void Drop()
        {
            Require(Features.CanDrop, "drop");
            TapiCall other = peer;
            peer = null;
            Set(CallState.Disconnected);
            Set(CallState.Idle);
            if (other != null && other.peer == this)
            {
                other.peer = null;
                other.Set(CallState.Disconnected);
                other.Set(CallState.Idle);
            }
        }

        public void Hold() { Require(Features.CanHold, "hold"); Set(CallState.OnHold); }

        public void Unhold() { Require(Features.CanUnhold, "unhold"); Set(CallState.Connected); }

        // An offered call rings at 'number' instead.
        public void Redirect(string number, int countryCode)
        {
            Require(Features.CanRedirect, "redirect");
            MoveOther(number, CallReason.Redirect);
        }

        // The other end of a connected call is sent on to 'number'; this end leaves.
        public void BlindTransfer(string number, int countryCode)
        {
            Require(Features.CanBlindTransfer, "transfer");
            MoveOther(number, CallReason.Transfer);
        }

        private void MoveOther(string number, CallReason reason)
        {
            TapiCall other = peer;
            peer = null;
            if (other != null) { other.peer = null; Offer(other, number, reason, Address.Address); }
            Set(CallState.Idle);
        }

        // Directed park: the other end goes to the park number.
        public void Park(string number) { Require(Features.CanPark, "park"); MoveOther(number, CallReason.Transfer); }

        // Non-directed park: this end leaves the call; the park number is not known here.
        public string Park() { Require(Features.CanPark, "park"); Set(CallState.Idle); return ""; }

        public TapiCall SetupTransfer(MakeCallParams param)
        {
            Require(Features.CanSetupTransfer, "transfer");
            Set(CallState.OnHoldPendingTransfer);
            return new TapiCall(Address, CallOrigin.Outbound, CallReason.Direct, Address.Address, "", "", "");
        }

        public void CompleteTransfer(TapiCall consultCall)
        {
            Require(Features.CanCompleteTransfer, "complete the transfer of");
            TapiCall a = peer, b = consultCall.peer;
            if (a != null && b != null) { a.peer = b; b.peer = a; }
            peer = consultCall.peer = null;
            consultCall.Set(CallState.Idle);
            Set(CallState.Idle);
        }

        public void CompleteTransferToConference(TapiCall consultCall)
        {
            consultCall.Set(CallState.Conferenced);
            Set(CallState.Conferenced);
        }

        public void SetupConference(int numParties, MakeCallParams param, out TapiCall conferenceCall, TapiCall consultCall)
        {
            Require(CallState == CallState.Connected, "conference");
            conferenceCall = new TapiCall(Address, CallOrigin.Outbound, CallReason.Direct, Address.Address, "", "", "");
            conferenceCall.Set(CallState.Connected);
            Set(CallState.Conferenced);
            consultCall?.Set(CallState.Conferenced);
        }

        public void AddToConference(TapiCall call) { call.Set(CallState.Conferenced); }

        public void GenerateDigits(DigitModes mode, string digits, int duration)
        {
            Require(CallState == CallState.Connected, "send digits on");
        }
    }
}
