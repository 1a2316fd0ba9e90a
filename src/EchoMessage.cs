/*
 * Echo message with free text in an unlettered field and an optional 'T' field holding terminal id
 * and application version. Each Set method adjusts the value through its property and then
 * rewrites the matching field. Null handling depends on direction: on the EftPos side nulls are
 * still passed to Field.Adjust, while on the Ecr side they stay null. UpdateProperties reads both
 * fields back through the same setters.
 */
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("797DEA77-A58F-452A-A3CD-F411D6C35814")]
    public class EchoMessage : MessageBase
    {
        public override Enums.MessageType MsgType => Enums.MessageType.Echo;

        private const int TEXT_LENGTH = 100;
        private const int TERMINAL_ID_LENGTH = 8;
        private const int APP_VERSION_LENGTH = 10;
        private string _text = string.Empty;
        private string _terminalId = null;
        private string _appVersion = null;

        /// <summary>
        /// The text becomes the single raw field string handed to the fields constructor, not an
        /// already built Field.
        /// </summary>
        public EchoMessage(string text, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : this(new string[] {text}, direction, protocol) { }
        public EchoMessage(string[] fields, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : base(fields, direction, protocol, true) { }
        public EchoMessage(Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default) : base(direction, protocol, true) { }

        // Props
        public string Text
        {
            get => _text;
            // Only the text uses the left option of Field.Adjust; the terminal id and version do
            // not.
            private set => _text = Field.Adjust(value, TEXT_LENGTH, left: true);
        }
        public string TerminalId
        {
            get => _terminalId;
            private set { if (Direction == Enums.Directions.EftPos || value != null) _terminalId = Field.Adjust(value, TERMINAL_ID_LENGTH); else _terminalId = null; }
        }
        public string AppVersion
        {
            get => _appVersion;
            private set { if (Direction == Enums.Directions.EftPos || value != null) _appVersion = Field.Adjust(value, APP_VERSION_LENGTH); else _appVersion = null; }
        }

        // Methods
        public void SetText(string text)
        {
            Text = text;
            // A null letter marks the unlettered text field that UpdateProperties reads back.
            ReplaceField(new Field { Letter = null, Subfields = new string[] { Text } });
        }
        public void SetTerminal(string id, string version)
        {
            TerminalId = id;
            AppVersion = version;
            // Both values share one 'T' field, id first and version second, which is the order
            // UpdateProperties expects.
            ReplaceField(new Field { Letter = 'T', Subfields = new string[] { TerminalId, AppVersion } });
        }

        // Overrides
        protected override void Init()
        {
            SetText(string.Empty);
            // On the Ecr side this leaves both values null, so the 'T' field carries two null
            // subfields.
            SetTerminal(null, null);
        }
        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
                if (field.Letter == null)
                    Text = field.Subfields.Length > 0 ? field.Subfields[0] : string.Empty;
                else if (field.Letter == 'T')
                {
                    // Missing subfields become null for EftPos and empty for Ecr. Those are
                    // exactly the inputs that make the setter pass them to Field.Adjust.
                    TerminalId = field.Subfields.Length > 0 ? field.Subfields[0] : Direction == Enums.Directions.EftPos ? null : string.Empty;
                    AppVersion = field.Subfields.Length > 1 ? field.Subfields[1] : Direction == Enums.Directions.EftPos ? null : string.Empty;
                }
        }
    }
}
