/*
 * Builds and parses control commands carried in a single 'C' field. The first subfield of that
 * field is a command keyword and any remaining subfields are parameters. UnbindPOS, SetKey and
 * CleanReg all go through SetCommand, which keeps Command, Params and the field together.
 * UpdateProperties maps the keyword back to a command and the rest back to Params. The
 * parameterless constructor builds in the Ecr direction; the fields constructor parses in the
 * EftPos direction.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("921E6F3F-9964-4D5E-AD42-5A84C38B0E71")]
    public class ControlMessage : MessageBase
    {
        public override Enums.MessageType MsgType => Enums.MessageType.Control;
        private string[] _params = new string[] { string.Empty };
        private const string UnbindPos = "UNBIND_POS";
        private const string MacK = "MAC_K";
        private const string CleanRegS = "CLEANREG";
        /// <summary>
        /// Width each parameter is adjusted to by the Params setter.
        /// </summary>
        private const int PARAM_LENGTH = 50;
        public ControlMessage(Enums.Protocols protocol = Enums.Protocols.Default) : base(Enums.Directions.Ecr, protocol, true) { }
        public ControlMessage(string[] fields, Enums.Protocols protocol = Enums.Protocols.Default, bool nullFirst = false) : base(fields, Enums.Directions.EftPos, protocol, nullFirst) { }

        // Props
        public EcrIdProperty Ecr { get; private set; }
        public Enums.Commands Command { get; set; } = Enums.Commands.Empty;
        public string[] Params
        {
            get => _params;
            // A new array is always allocated, so later changes to the caller's array do not reach
            // the message. Null is stored as null, meaning no parameters.
            set
            {
                if (value == null)
                {
                    _params = null;
                }
                else
                {
                    _params = new string[value.Length];
                    for (int i = 0; i < value.Length; i++)
                    {
                        _params[i] = Field.Adjust(value[i], PARAM_LENGTH);
                    }
                }
            }
        }

        // Methods
        public void UnbindPOS(bool unbind = true) => SetCommand(Enums.Commands.UnbindPOS, unbind ? "1" : "0");
        /// <summary>
        /// Block size in bytes handed to the encryption, so the key is encrypted eight bytes at a
        /// time.
        /// </summary>
        const int _64BIT = 8;
        /// <summary>
        /// The key is encrypted with the master key and sent as two hex parameters. The first is
        /// the whole ciphertext as uppercase hex with the dashes removed. The second holds only the
        /// first three bytes of the mac, so mac bytes 1A 2B 3C ... give "1A2B3C".
        /// </summary>
        public void SetKey(byte[] key)
        {
            (byte[] enc, byte[] mac) = Helper.MasterEncrypt(key, _64BIT);
            string lsb = System.BitConverter.ToString(enc).Replace("-", string.Empty);
            string msb = System.BitConverter.ToString(mac[..3]).Replace("-", string.Empty);
            SetCommand(Enums.Commands.MAC_K, lsb, msb);
        }
        public void CleanReg(int reg = 0) => SetCommand(Enums.Commands.CleanReg, reg.ToString());

        /// <summary>
        /// Command.Empty maps to an empty keyword. A null params array gives a field with only the
        /// keyword subfield, as Init does.
        /// </summary>
        private void SetCommand(Enums.Commands command, params string[] @params)
        {
            Command = command;
            Params = @params;
            Field field = new Field { Letter = 'C' };
            var list = new System.Collections.Generic.List<string>();
            var str = Command switch
            {
                Enums.Commands.UnbindPOS => UnbindPos,
                Enums.Commands.MAC_K => MacK,
                Enums.Commands.CleanReg => CleanRegS,
                _ => string.Empty
            };
            list.Add(str);
            // Needed because Init passes null, which leaves Params null rather than an empty
            // array.
            if (Params != null) {
                list.AddRange(Params);
            }
            field.Subfields = list.ToArray();
            ReplaceField(field);
        }

        // Overrides
        protected override void CreateComplexProperties()
        {
            base.CreateComplexProperties();
            Ecr = new EcrIdProperty(this);
        }
        protected override void Init()
        {
            Ecr.Set(string.Empty);
            SetCommand(Enums.Commands.Empty, null);
        }
        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
                switch (field.Letter)
                {
                    case 'R':
                        Ecr.Id = field.Subfields[0];
                        break;
                    case 'C':
                        // An unrecognised keyword becomes Commands.Empty. Params takes every
                        // subfield after the keyword, or null when the keyword stands alone, and
                        // each is re-adjusted by the setter.
                        Command = field.Subfields[0] switch { UnbindPos => Enums.Commands.UnbindPOS, MacK => Enums.Commands.MAC_K, CleanRegS => Enums.Commands.CleanReg, _ => Enums.Commands.Empty };
                        Params = field.Subfields.Length > 1 ? field.Subfields[1..] : null;
                        break;
                }
        }
    }
}
