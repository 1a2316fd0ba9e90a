/*
 * Static entry point that exposes each terminal operation in two forms. One form acts on a shared
 * EFTPOS that Instance creates on first use. The other acts on EFTPOS objects registered under
 * numeric handles. Create builds, opens and registers an object and returns its handle, while Find
 * and Close look up and release handles. Handle-based calls resolve the handle first and return
 * Const.GenericError when nothing is found. Overloads with an out Dialog also hand back the
 * messages exchanged.
 */
using System.Runtime.InteropServices;

using static com.bratanix.Enums;

namespace com.bratanix
{
    [Guid("87CCF0F2-A4B7-400E-A49A-791EEAAC72A8"), ClassInterface(ClassInterfaceType.AutoDual)]
    public static class EFTPOSLib
    {
        /// <summary>
        /// Maps uint handles to EFTPOS objects for Create, Find and Close.
        /// </summary>
        static readonly Handler<EFTPOS> handler = new (true);

        private static IEFTPOS _eftpos;
        public static IEFTPOS Instance
        {
            get
            {
                // Built on first access with false, the same argument Create passes as log.
                if (_eftpos == null) _eftpos = new EFTPOS(false);

                return _eftpos;
            }
        }

        public static uint Create(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null, bool log = false)
        {
            EFTPOS lib = new(log);
            // When Open fails the new object is not registered and 0 is returned, so callers must
            // check for 0 before using the handle.
            return lib.Open(host, port, masterKey, connect, ecrId, terminalId) ? handler.New(lib) : 0;
        }
        /// <summary>
        /// A null result is treated by every handle-based overload as an unknown handle.
        /// </summary>
        public static EFTPOS Find(uint handle) => handler.Find(handle);
        public static void Close(uint handle) => handler.Close(handle);

        /// <summary>
        /// DeviceLink, Test, Open, Close and CreateDeviceLink act only on the shared Instance,
        /// creating it if needed.
        /// </summary>
        public static DeviceLink DeviceLink { get => Instance.DeviceLink; }
        public static void Test() => Instance.Test();

        public static bool Open(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null) => Instance.Open(host, port, masterKey, connect, ecrId, terminalId);
        public static void Close() => Instance.Close();

        public static DeviceLink CreateDeviceLink(string host, ushort port, byte[] masterKey, bool connect = false, string ecrId = null, string terminalId = null) => Instance.CreateDeviceLink(host, port, masterKey, connect, ecrId, terminalId);

        public static int Echo(uint handle, string text, out Dialog dialog)
        {
            // The out value is set first because the call on the right is skipped when Find yields
            // null, and out must still be assigned.
            dialog = null;
            return Find(handle)?.Echo(text, out dialog) ?? Const.GenericError;
        }
        /// <summary>
        /// Same as above without the Dialog; an unknown handle gives Const.GenericError.
        /// </summary>
        public static int Echo(uint handle, string text) => Find(handle)?.Echo(text) ?? Const.GenericError;

        public static int Echo(string text, out Dialog dialog) => Instance.Echo(text, out dialog);
        public static int Echo(string text) => Instance.Echo(text);

        public static int InitEFT(uint handle, string taxId, out Dialog dialog)
        {
            dialog = null;
            return Find(handle)?.InitEFT(taxId, out dialog) ?? Const.GenericError;
        }
        /// <summary>
        /// taxId defaults to null and is passed through unchanged.
        /// </summary>
        public static int InitEFT(uint handle, string taxId = null) => Find(handle)?.InitEFT(taxId) ?? Const.GenericError;

        public static int InitEFT(string taxId, out Dialog dialog) => Instance.InitEFT(taxId, out dialog);
        public static int InitEFT(string taxId = null) => Instance.InitEFT(taxId);

        public static int SetSessionKey(uint handle, byte[] newKey, out Dialog dialog)
        {
            dialog = null;
            // As with Echo, dialog stays null when the handle is unknown.
            return Find(handle)?.SetSessionKey(newKey, out dialog) ?? Const.GenericError;
        }
        public static int SetSessionKey(uint handle, byte[] newKey) => Find(handle)?.SetSessionKey(newKey) ?? Const.GenericError;

        public static int SetSessionKey(byte[] newKey, out Dialog dialog) => Instance.SetSessionKey(newKey, out dialog);
        public static int SetSessionKey(byte[] newKey) => Instance.SetSessionKey(newKey);

        public static int UnbindPOS(uint handle, bool unbind, out Dialog dialog) 
        {
            dialog = null; 
            // Same handle pattern; unbind is forwarded as given.
            return Find(handle)?.UnbindPOS(unbind, out dialog) ?? Const.GenericError;
        }
        public static int UnbindPOS(uint handle, bool unbind) => Find(handle)?.UnbindPOS(unbind) ?? Const.GenericError;

        public static int UnbindPOS(bool unbind, out Dialog dialog) => Instance.UnbindPOS(unbind, out dialog);
        public static int UnbindPOS(bool unbind) => Instance.UnbindPOS(unbind);

        public static int CleanReg(uint handle, int reg, out Dialog dialog)
        {
            dialog = null;
            return Find(handle)?.CleanReg(reg, out dialog) ?? Const.GenericError;
        }
        /// <summary>
        /// reg defaults to 0 in the overloads without a Dialog.
        /// </summary>
        public static int CleanReg(uint handle, int reg = 0) => Find(handle)?.CleanReg(reg) ?? Const.GenericError;

        public static int CleanReg(int reg, out Dialog dialog) => Instance.CleanReg(reg, out dialog);
        public static int CleanReg(int reg = 0) => Instance.CleanReg(reg);

        public static AmountRegRMessageBase PrepareAmountEUR(float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed) => Instance.PrepareAmountEUR(amount, dt, operator_, receipt, data, session, type);
        /// <summary>
        /// An unknown handle yields null here rather than an error code, since the return type is a
        /// message.
        /// </summary>
        public static AmountRegRMessageBase PrepareAmountEUR(uint handle, float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed) => Find(handle)?.PrepareAmountEUR(amount, dt, operator_, receipt, data, session, type);

        /// <summary>
        /// In the overloads with a Dialog, dt follows the out parameter; session -1 and type
        /// AmountOrConfirmed are defaults forwarded unchanged.
        /// </summary>
        public static int SendAmountEUR(uint handle, float amount, out Dialog dialog, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed)
        {
            dialog = null; 
            return Find(handle)?.SendAmountEUR(amount, out dialog, dt, operator_, receipt, data, session, type) ?? Const.GenericError;
        }

        public static int SendAmountEUR(uint handle, float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed) => Find(handle)?.SendAmountEUR(amount, dt, operator_, receipt, data, session, type) ?? Const.GenericError;

        public static int SendAmountEUR(float amount, out Dialog dialog, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed) => Instance.SendAmountEUR(amount, out dialog, dt, operator_, receipt, data, session, type);
        public static int SendAmountEUR(float amount, string dt, string operator_ = null, string receipt = null, string data = null, int session = -1, MessageType type = MessageType.AmountOrConfirmed) => Instance.SendAmountEUR(amount, dt, operator_, receipt, data, session, type);

        /// <summary>
        /// These overloads send a message built earlier, e.g. by PrepareAmountEUR, instead of
        /// building one from an amount.
        /// </summary>
        public static int SendAmountEUR(uint handle, AmountRegRMessageBase msg, out Dialog dialog) 
        {
            dialog = null; 
            return Find(handle)?.SendAmountEUR(msg, out dialog) ?? Const.GenericError;
        }
        public static int SendAmountEUR(uint handle, AmountRegRMessageBase msg) => Find(handle)?.SendAmountEUR(msg) ?? Const.GenericError;

        public static int SendAmountEUR(AmountRegRMessageBase msg, out Dialog dialog) => Instance.SendAmountEUR(msg, out dialog);
        public static int SendAmountEUR(AmountRegRMessageBase msg) => Instance.SendAmountEUR(msg);

        /// <summary>
        /// Resends a given AmountMessage through the handle's object; Const.GenericError if the
        /// handle is unknown.
        /// </summary>
        public static int ResendOne(uint handle, AmountMessage msg, out Dialog dialog)
        {
            dialog = null; 
            return Find(handle)?.ResendOne(msg, out dialog) ?? Const.GenericError;
        }
        public static int ResendOne(uint handle, AmountMessage msg) => Find(handle)?.ResendOne(msg) ?? Const.GenericError;

        public static int ResendOne(AmountMessage msg, out Dialog dialog) => Instance.ResendOne(msg, out dialog);
        public static int ResendOne(AmountMessage msg) => Instance.ResendOne(msg);

        public static int ResendAll(uint handle, string dt, out Dialog dialog)
        {
            dialog = null; 
            return Find(handle)?.ResendAll(dt, out dialog) ?? Const.GenericError;
        }
        /// <summary>
        /// dt defaults to null and is forwarded unchanged.
        /// </summary>
        public static int ResendAll(uint handle, string dt = null) => Find(handle)?.ResendAll(dt) ?? Const.GenericError;

        public static int ResendAll(string dt, out Dialog dialog) => Instance.ResendAll(dt, out dialog);
        public static int ResendAll(string dt = null) => Instance.ResendAll(dt);
    }
}
