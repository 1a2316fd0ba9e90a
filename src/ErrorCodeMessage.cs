/*
 * Error/success message carrying one numeric code as a three-digit unlettered field, always in the
 * Ecr direction. Any code outside 0 to 999, and any code that cannot be parsed, is stored as -1.
 * IsValid then rejects that value.
 */
using System.Runtime.InteropServices;

using static com.bratanix.Enums;

namespace com.bratanix
{
    [Guid("8CE33887-341C-4081-9991-721764BC5672")]
    public class ErrorCodeMessage : MessageBase
    {
        public override MessageType MsgType => MessageType.ErrorOrSuccess;
        /// <summary>
        /// D3 zero-pads, so 5 becomes "005" and 42 becomes "042".
        /// </summary>
        public ErrorCodeMessage(int errorCode, Protocols protocol = Protocols.Default) : this(new string[] { errorCode.ToString("D3") }, protocol) { }
        public ErrorCodeMessage(string[] fields, Protocols protocol = Protocols.Default) : base(fields, Directions.Ecr, protocol, true) { }
        public ErrorCodeMessage(Protocols protocol = Protocols.Default) : base(Directions.Ecr, protocol, true) { }

        // Props
        private int _errorCode = 0;
        public int ErrorCode
        {
            get => _errorCode;
            private set => _errorCode = value < 0 || value > 999 ? -1 : value;                 // value can be from 0 to 999 inclusive or it's invalid
        }
        // Methods
        public void SetErrorCode(int errorCode)
        {
            ErrorCode = errorCode;
            // The clamped property value is written, so 1500 is stored and written as -1, not
            // 1500.
            ReplaceField(new Field { Letter = null, Subfields = new string[] { ErrorCode.ToString("D3") } });
        }

        // Overrides
        protected override void Init() => SetErrorCode(0);
        public override bool IsValid()
        {
            if (!base.IsValid())
                return false;
            // Checks the range a second time because UpdateProperties can store -1.
            if (ErrorCode < 0 || ErrorCode > 999)
                return false;
            return true;
        }
        protected override void UpdateProperties()
        {
            foreach (var field in Fields)
                if (field.Letter == null)
                {
                    // A missing subfield or non-numeric text such as "AB1" gives -1 instead of
                    // throwing, so a bad code fails IsValid.
                    if (field.Subfields.Length > 0 && int.TryParse(field.Subfields[0], out int err))
                        ErrorCode = err;
                    else
                        ErrorCode = -1;
                }
        }
    }
}
