/*
 * Drives a card-payment terminal over a network link through a COM-visible object. Open builds a
 * DeviceLink and keeps it as the one shared connection. Every service and payment call then builds
 * a message, attaches that link, runs Process, and returns the integer result along with the
 * message flow's Dialogue. When no link is open, each call returns -999 without contacting the
 * terminal, so Open must come first. Amount messages can be built on their own, sent later, and
 * copied into a resend; Close or Dispose disconnects the link.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static com.bratanix.Const;

// EFTPOS COM interop
namespace com.bratanix
{
    [Guid("C4B502B0-93BE-4A4B-97DD-7B58BAE1207B")]
    public class EFTPOS : IEFTPOS, IDisposable
    {
        /// <summary>
        /// Fixed at construction; it only decides whether log writes entries.
        /// </summary>
        public bool DoLog { get; private set; } = false;

        public EFTPOS(bool log = false)
        {
            DoLog = log;
        }

        /// <summary>
        /// The object's hash code goes in front of each entry so entries from several instances in
        /// one log can be told apart.
        /// </summary>
        void log(string msg, EventLogEntryType evt = System.Diagnostics.EventLogEntryType.Information) { if (DoLog) Log.WriteEntry($"Obj:{GetHashCode()} {msg}", evt); }

        public DeviceLink DeviceLink { get; private set; }

        public bool Open(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null)
        {
            log($"Open()");
            // The new link is built before the old one is closed, so if creation yields nothing
            // the current link stays open and usable.
            var _devLink = CreateDeviceLink(host, port, masterKey, connect, ecrId, terminalId);
            if (_devLink == null) { return false; }
            Close();
            DeviceLink = _devLink;
            log($"Opened {host}:{port}");
            return true;
        }

        public void Close()
        {
            log($"Close()");
            // Calling Close again, or before any Open, does nothing.
            if (DeviceLink == null) { return; }
            DeviceLink.Disconnect();
            log($"Closed {DeviceLink.Host}:{DeviceLink.Port}");
            // Clearing the property makes every later call return -999 until Open succeeds again.
            DeviceLink = null;
        }

        public void Test()
        {
            Console.WriteLine($"Test");
        }

        /// <summary>
        /// Create generic DeviceLink object
        /// </summary>
        public DeviceLink CreateDeviceLink(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null)
        {
            return new DeviceLink(host, port, masterKey, connect, ecrId, terminalId);
        }

        #region Service messages
        /// <summary>
        /// The out overloads expose the message flow's Dialogue; the short overloads discard it and
        /// return only the result code.
        /// </summary>
        public int Echo(string text, out Dialog dialog)
        {
            log($"Echo()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            // Blank or whitespace text is replaced so the terminal always gets a non-empty echo.
            if (string.IsNullOrWhiteSpace(text)) text = @"HELLO";
            var _msg = new EchoMessage(text, Enums.Directions.Ecr);
            _msg.DevLink = DeviceLink;
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            return _rslt;
        }
        public int Echo(string text) { return Echo(text, out var _dialog); }

        public int InitEFT(string taxId, out Dialog dialog)
        {
            log($"InitEFT()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            // The init request is an echo whose text carries the link's EcrId and, when given, the
            // taxId; for example EcrId "E1" and taxId "123" give "INIT:E1:123".
            var _text = @"INIT:" + DeviceLink.EcrId;
            if (!string.IsNullOrWhiteSpace(taxId)) _text += @":" + taxId;
            return Echo(_text, out dialog);
        }
        public int InitEFT(string taxId = null) { return InitEFT(taxId, out var _dialog); }

        public int SetSessionKey(byte[] newKey, out Dialog dialog)
        {
            log($"SetSessionKey()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            // An empty array is rejected with the same ArgumentNullException as null.
            if (newKey == null || newKey.Length.Equals(0)) throw new ArgumentNullException(nameof(newKey));
            var _msg = new ControlMessage();
            _msg.DevLink = DeviceLink;
            _msg.Ecr.Set(DeviceLink.EcrId);
            _msg.SetKey(newKey);
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            // The local helper switches to the new key only after the terminal accepts it with 0,
            // so both ends keep using the same key; on any other result the old key stays in
            // force.
            if (_rslt == Success) { DeviceLink.Helper.SetKey(newKey); log($"New key set"); }
            return _rslt;
        }
        public int SetSessionKey(byte[] newKey) { return SetSessionKey(newKey, out var _dialog); }

        public int UnbindPOS(bool unbind, out Dialog dialog)
        {
            log($"UnbindPOS()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            var _msg = new ControlMessage();
            _msg.DevLink = DeviceLink;
            _msg.Ecr.Set(DeviceLink.EcrId);
            _msg.UnbindPOS(unbind);
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            return _rslt;
        }
        public int UnbindPOS(bool unbind = true) { return UnbindPOS(unbind, out var _dialog); }

        public int CleanReg(int reg, out Dialog dialog)
        {
            log($"CleanReg()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            var _msg = new ControlMessage();
            _msg.DevLink = DeviceLink;
            _msg.Ecr.Set(DeviceLink.EcrId);
            // The register number goes to the control message unchanged; the short overload sends
            // register 0.
            _msg.CleanReg(reg);
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            return _rslt;
        }
        public int CleanReg(int reg = 0) { return CleanReg(reg, out var _dialog); }
        #endregion

        #region Payment messages
        /// <summary>
        /// Builds the message but does not send it, so the caller can keep it to pass to
        /// SendAmountEUR or ResendOne later.
        /// </summary>
        public AmountRegRMessageBase PrepareAmountEUR(float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, Enums.MessageType type = Enums.MessageType.AmountOrConfirmed)
        {
            log($"PrepareAmountEUR()");
            AmountRegRMessageBase _msg;
            switch (type)
            {
                // RegReceipt gets its own message class, the six amount variants share
                // AmountMessage with the type stored, and any other type throws.
                case Enums.MessageType.RegReceipt:
                    _msg = new RegReceiptMessage();
                    break;
                case Enums.MessageType.AmountOrConfirmed:
                case Enums.MessageType.AmountInstalm:
                case Enums.MessageType.AmountMail:
                case Enums.MessageType.AmountCompletion:
                case Enums.MessageType.AmountVoid:
                case Enums.MessageType.AmountRefund:
                    _msg = new AmountMessage(type, Enums.Directions.Ecr);
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
            _msg.DevLink = DeviceLink;
            // The amount is rounded to two places in double precision and then scaled to minor
            // units; for example 19.99f becomes 19.9899997… as a double, rounds to 19.99 and is
            // stored as 1999 with two decimal places.
            decimal _am = (decimal)Math.Round((double)amount, 2) * 100;
            _msg.Session.Set(session);
            // Currency 978 is the ISO 4217 numeric code for the euro.
            _msg.Amount.Set(_am, decimalplaces: 2, currency: 978);
            // The date-time text is converted by Helper.GetDateTime.
            _msg.CurDateTime.Set(Helper.GetDateTime(dt));
            _msg.Ecr.Set(DeviceLink.EcrId);
            _msg.SetOperator(operator_);
            _msg.SetReceipt(receipt);
            _msg.Data.Set(data);
            log($"Prepared '{_msg}'");
            return _msg;
        }

        public int SendAmountEUR(float amount, out Dialog dialog, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, Enums.MessageType type = Enums.MessageType.AmountOrConfirmed)
        {
            log($"SendAmountEUR()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            var _msg = PrepareAmountEUR(amount, dt, operator_, receipt, data, session, type);
            return SendAmountEUR(_msg, out dialog);
        }
        public int SendAmountEUR(float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, Enums.MessageType type = Enums.MessageType.AmountOrConfirmed)
        {
            return SendAmountEUR(amount, out var _dialog, dt, operator_, receipt, data, session, type);
        }

        /// <summary>
        /// Sends a message that has already been prepared; the message keeps the link it was given
        /// when it was built.
        /// </summary>
        public int SendAmountEUR(AmountRegRMessageBase msg, out Dialog dialog)
        {
            log($"SendAmountEUR()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            var _rslt = msg.Process();
            dialog = msg.Flow.Dialogue;
            return _rslt;
        }
        public int SendAmountEUR(AmountRegRMessageBase msg) { return SendAmountEUR(msg, out var _dialog); }

        public int ResendOne(AmountMessage msg, out Dialog dialog)
        {
            log($"ResendOne()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            // A new message is built from the earlier one's session, amount, Ecr id and receipt,
            // so the original AmountMessage is read but never sent again.
            var _msg = new ResendOneMessage(callInit: true);
            _msg.DevLink = DeviceLink;
            _msg.Session.Set(msg.Session.Number);
            _msg.Amount.Set(msg.Amount.Amount, msg.Amount.DecimalPlaces, msg.Amount.Currency);
            // Takes the Ecr id stored in the earlier message, not the current link's EcrId.
            _msg.Ecr.Set(msg.Ecr.Id);
            _msg.Receipt.Set(msg.Receipt);
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            return _rslt;
        }
        public int ResendOne(AmountMessage msg) { return ResendOne(msg, out var _dialog); }

        public int ResendAll(string dt, out Dialog dialog)
        {
            log($"ResendAll()");
            if (DeviceLink == null) { dialog = null; return NullDeviceLink; }
            // One request asks for all stored transactions, tagged with the current link's EcrId
            // and the given date-time.
            var _msg = new ResendAllMessage(callInit: true);
            _msg.DevLink = DeviceLink;
            _msg.Ecr.Set(DeviceLink.EcrId);
            _msg.CurDateTime.Set(Helper.GetDateTime(dt));
            var _rslt = _msg.Process();
            dialog = _msg.Flow.Dialogue;
            return _rslt;
        }
        public int ResendAll(string dt = null) { return ResendAll(dt, out var _dialog); }
        #endregion

        #region IDisposable Support
        private bool _disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // This guard turns repeated Dispose calls into no-ops.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The link is closed only on an explicit Dispose.
                    Close();
                }

                _disposedValue = true;
                log($"EFTPOS object disposed", EventLogEntryType.Information);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that cleanup is already done.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
