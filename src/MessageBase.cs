/*
 * Models one terminal message as an ordered list of lettered fields and converts it to and from
 * text. Parse splits a received command on '/', reads the header for message kind, direction and
 * protocol, and hands the remaining fields to the matching subclass, whose constructor fills
 * Fields and then calls UpdateProperties. Outgoing messages get their fields from Init, are
 * rendered by CommandString, and are framed by ToArray behind a big-endian two-byte length.
 * Setting DevLink picks the flow for the message kind, and Process runs it. Every instance is
 * registered in one static handler at construction and released on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace com.bratanix
{
    /// <summary>
    /// Main base class of all the messages sent from/to the EFTPOS
    /// </summary>
    [Guid("A0CFE5BE-B1EA-4E64-865A-24D8528C5CB1")]
    public abstract class MessageBase : IDisposable
    {
        /// <summary>
        /// Written right-aligned in two characters at header indexes 5 and 6; Parse does not read
        /// it back.
        /// </summary>
        protected const string Version = "10"; // 01 - 99
        /// <summary>
        /// Registry shared by every message: each constructor registers its instance and gets a
        /// Handle, Find looks it up again, and Dispose closes it.
        /// </summary>
        private static readonly Handler<MessageBase> handler = new Handler<MessageBase>(false);

        #region Protected Fields

        /// <summary>
        /// Parse splits a command on FieldDelimiters and the parsing constructor splits each field
        /// on SubfieldDelimiters; CommandString writes the same characters as literals.
        /// </summary>
        protected internal static readonly char   FieldDelimiter = '/';
        protected internal static readonly char   SubfieldDelimiter = ':';
        protected internal static readonly char[] FieldDelimiters = { FieldDelimiter };
        protected internal static readonly char[] SubfieldDelimiters = { SubfieldDelimiter };

        #endregion Protected Fields

        /// <summary>
        /// Gets the Message's type.
        /// </summary>
        /// <value>
        /// The Message's type.
        /// </value>
        public abstract Enums.MessageType MsgType { get; }
        public uint Handle { get; private set; }

        public MessageBase Find => handler.Find(Handle);
        /// <summary>
        /// CommandString writes fields in list order, and the indexer appends new letters at the
        /// end.
        /// </summary>
        protected readonly List<Field> Fields = new List<Field>();

        /// <summary>
        /// Initializes a new empty instance of the <see cref="MessageBase" /> class.
        /// </summary>
        /// <param name="direction">Message direction.</param>
        /// <param name="protocol">Communications protocol version.</param>
        /// <param name="callInit">if set to <c>true</c>, Initialize Fields.</param>
        protected MessageBase(Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default,
            bool callInit = true)
        {
            // Registration comes first. CreateComplexProperties and, when callInit is true, Init
            // then run as derived overrides before the derived constructor body has run.
            Handle = handler.New(this);
            Protocol = protocol;
            Direction = direction;
            CreateComplexProperties(this);
            if (callInit)
                Init(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBase" /> class.
        /// </summary>
        /// <param name="fields">Array of fields.</param>
        /// <param name="direction">Message direction.</param>
        /// <param name="protocol">Communications protocol version.</param>
        /// <param name="nullFirst">if set to <c>true</c>, add a null field at the beginning of the array.</param>
        protected MessageBase(string[] fields, Enums.Directions direction, Enums.Protocols protocol = Enums.Protocols.Default,
            bool nullFirst = false) : this(direction, protocol, false)
        {
            // Leaves Fields holding exactly the parsed entries, whatever CreateComplexProperties
            // added.
            Fields.Clear();
            for (var i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                // With nullFirst the first entry becomes the unlettered field and keeps its whole
                // text. Every other entry must be non-empty, because its first character becomes
                // the Letter. For example, "A12:34" gives Letter 'A' with subfields 12 and 34, "B"
                // gives Letter 'B' with an empty array, and "A1::2" drops the empty subfield.
                var add = i == 0 & nullFirst;
                var f = new Field
                {
                    Letter = add ? null : field[0] as char?,
                    Subfields =
                        (add ? field: field.Substring(1, field.Length - 1))
                        .Split(SubfieldDelimiters, StringSplitOptions.RemoveEmptyEntries)
                };
                Fields.Add(f);
            }
            // Subclasses map the parsed fields onto their own properties here; this path never
            // calls Init.
            UpdateProperties(this);
        }

        /// <summary>
        /// Gets the string representation of the command to be sent to the EFTPOS.
        /// </summary>
        /// <value>The command string.</value>
        protected internal string CommandString
        {
            get
            {
                // The header is the direction letters, the protocol as two digits, Version and the
                // MsgType value as one character, which puts the type at index 7 for Parse. For
                // example, an ECR message with protocol value 1 starts with ECR0110, followed by
                // the type character.
                StringBuilder sb = new StringBuilder
                    ($"{(Direction == Enums.Directions.Ecr ? "ECR" : "POS")}{(byte)Protocol:D2}{Version,2}{(char)MsgType}");
                foreach (Field field in Fields)
                {
                    // Each field starts with '/' and its letter if it has one; a field without
                    // subfields renders as just that, e.g. /B.
                    sb.Append(string.Format("/{0}",field.Letter.HasValue?(object)field.Letter:string.Empty));
                    if (field.Subfields == null || field.Subfields.Length == 0)
                        continue;
                    foreach (string subfield in field.Subfields)
                    {
                        sb.Append(subfield + ":");
                    }
                    // Drops the ':' left after the last subfield, so subfields 12 and 34 give
                    // /A12:34.
                    sb.Remove(sb.Length - 1, 1);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Counts characters and rebuilds CommandString on each read; the cast keeps the low 16
        /// bits, so lengths above 65535 wrap in the default unchecked context.
        /// </summary>
        private ushort Size => (ushort) CommandString.Length;

        public MessageFlow Flow { get; private set; }

        /// <summary>
        /// Gets or sets the device link.
        /// </summary>
        /// <value>The device link.</value>
        public DeviceLink DevLink
        {
            get
            {
                return Flow?.DevLink;      
            }
            set
            {
                // Each set builds a new flow and casts this to the subclass that flow expects, so
                // a mismatched runtime type throws InvalidCastException. Kinds that Parse produces
                // without a case here, such as ErrorOrSuccess and ResultOrAckResult, throw
                // NotSupportedException.
                switch (MsgType)
                {
                    case Enums.MessageType.Echo:
                        Flow = new EchoFlow(value, (EchoMessage) this);
                        break;
                    case Enums.MessageType.Control:
                        Flow = new ControlFlow(value, (ControlMessage) this);
                        break;
                    case Enums.MessageType.AmountOrConfirmed:
                    case Enums.MessageType.AmountInstalm:
                    case Enums.MessageType.AmountMail:
                    case Enums.MessageType.AmountCompletion:
                    case Enums.MessageType.AmountVoid:
                    case Enums.MessageType.AmountRefund:
                        Flow = new AmountFlow(value, (AmountMessage) this);
                        break;
                    case Enums.MessageType.RegReceipt:
                        Flow = new RegReceiptFlow(value, (RegReceiptMessage)this);
                        break;
                    case Enums.MessageType.ResendOne:
                        Flow = new ResendOneFlow(value, (ResendOneMessage)this);
                        break;
                    case Enums.MessageType.ResendAll:
                        Flow = new ResendAllFlow(value, (ResendAllMessage)this);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Gets the device link's helper class.
        /// <remarks>If device link is unset, a new one is produced</remarks>
        /// </summary>
        /// <value>
        /// The helper.
        /// </value>
        public Helper Helper => DevLink?.Helper ?? new Helper(null);

        /// <summary>
        /// Gets or sets the direction of the message.
        /// </summary>
        /// <value>The message's direction.</value>
        public Enums.Directions Direction
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets or sets the communications protocol to be used.
        /// <remarks>All messages are in the default format V10. 
        /// Use p0 if you need encryption or message track# etc.</remarks>
        /// </summary>
        /// <value>The communications protocol.</value>
        protected Enums.Protocols Protocol { get; set; }

        /// <summary>
        /// Gets/Sets the field in the specified letter.
        /// </summary>
        /// <param name="letter">Field's letter. Null references the first subfield.</param>
        /// <value>
        /// The <see cref="Field"/>.
        /// </value>
        public Field this[char? letter]
        {
            // Returns the first field with that letter, so with duplicate letters only the first
            // is reachable; a null letter finds the unlettered field.
            get { return Fields.FirstOrDefault(x => x.Letter == letter); }
            set
            {
                var f = this[letter];
                // Null, or a field with null Subfields, removes the match; an empty non-null array
                // keeps the field and renders only its letter.
                if (value?.Subfields == null)
                {
                    if (f != null)
                        Fields.Remove(f);
                }
                else
                {
                    // A missing letter appends the given object itself with its own Letter, which
                    // ReplaceField makes equal to the index. An existing field keeps its position
                    // and takes only the new subfields.
                    if (f == null)
                        Fields.Add(value);
                    else
                        f.Subfields = value.Subfields;
                }            
            }
        }

        /// <summary>
        /// Replaces the field with the specified new field.
        /// <remarks>If the field specified by new field's letter doesn't exist, it will be added.</remarks>
        /// </summary>
        /// <param name="nf">New field.</param>
        protected internal void ReplaceField(Field nf)
        {
            this[nf.Letter] = nf;
        }

        /// <summary>
        /// Checks if message is valid. Override this method to provide your own validation checks.
        /// <remarks>Invalid messages MUST NOT be sent.</remarks>
        /// <remarks>Always call base method</remarks>
        /// </summary>
        /// <returns><c>true</c> if message is valid, <c>false</c> otherwise.</returns>
        public virtual bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Actually sends the message and processes the response(s) based on the message flow.
        /// <remarks>If Flow is <c>null</c> an <see cref="InvalidOperationException"/> is thrown.</remarks>
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">Flow is null</exception>
        public virtual int Process()
        {
            // Throws until DevLink has been set; after that, the flow's own result is returned.
            return Flow == null ? throw new InvalidOperationException("Flow is null") : Flow.Process();
        }

        /// <summary>
        /// Initializes complex properties. Useful mostly to child classes of <see cref="MessageBase"/>.
        /// </summary>
        protected virtual void CreateComplexProperties()
        {            
        }

        /// <summary>
        /// These static helpers forward to the instance methods, so the derived overrides run from
        /// the constructors.
        /// </summary>
        private static void CreateComplexProperties(MessageBase msg)
        {
            msg.CreateComplexProperties();
        }

        static void UpdateProperties(MessageBase msg)
        {
            msg.UpdateProperties();
        }

        static void Init(MessageBase msg)
        {
            msg.Init();
        }
        /// <summary>
        /// Called only by the parsing constructor, once Fields holds the received entries.
        /// </summary>
        protected abstract void UpdateProperties();

        /// <summary>
        /// Called only by the empty constructor when callInit is true, to build an outgoing
        /// message's fields.
        /// </summary>
        protected abstract void Init();
        
        public override string ToString()
        {
            // The text has no length prefix; ToArray adds it.
            return CommandString;
        }

        /// <summary>
        /// Tries to Parse a command string to a <see cref="MessageBase"/> instance.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="throwOnError">if set to <c>true</c>, produces an exception if the message type is unknown.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Invalid command</exception>
        /// <exception cref="NotImplementedException">Unknown message type</exception>
        public static MessageBase Parse(string cmd, bool throwOnError = true)
        {
            // Null or empty input returns null even when throwOnError is true. The command must be
            // in CommandString form without the ToArray prefix, because the header is read from
            // index 0.
            if (string.IsNullOrEmpty(cmd))
                return null;
            var arr = cmd.Split(FieldDelimiters);
            // A command with no '/' carries no fields and is rejected.
            if (arr.Length < 2)
            {
                if (throwOnError)
                    throw new ArgumentException("Invalid command");
                return null;
            }
            // A header shorter than eight characters, or non-digits at indexes 3 and 4, throws
            // whatever throwOnError says. The version digits are not read.
            var mType = (Enums.MessageType)arr[0][7];
            // Any prefix other than ECR is taken as the terminal side.
            var dir = arr[0].StartsWith("ECR") ? Enums.Directions.Ecr : Enums.Directions.EftPos;

            var prot = (Enums.Protocols) int.Parse(arr[0].Substring(3, 2)) ;
            
            //skip message type and protocol - also, we don't need Size initially
            arr = arr.Skip(1).ToArray();

            // After the skip, arr holds only field texts, e.g. ["A12:34", "B"]. Only the Amount,
            // Echo and Result constructors receive the parsed direction.
            switch (mType)
            {
                case Enums.MessageType.AmountOrConfirmed:
                case Enums.MessageType.AmountInstalm:
                case Enums.MessageType.AmountMail:
                case Enums.MessageType.AmountCompletion:
                case Enums.MessageType.AmountVoid:
                case Enums.MessageType.AmountRefund:
                    return new AmountMessage(mType, arr, dir, prot);
                case Enums.MessageType.Echo:
                    return new EchoMessage(arr, dir, prot);
                case Enums.MessageType.Control:
                    return new ControlMessage(arr, prot, false);
                case Enums.MessageType.ErrorOrSuccess:
                    return new ErrorCodeMessage(arr, prot);
                case Enums.MessageType.ResultOrAckResult:
                    return new ResultMessage(arr, dir, prot);
                case Enums.MessageType.RegReceipt:
                    return new RegReceiptMessage(arr, prot);
                case Enums.MessageType.ResendOne:
                    return new ResendOneMessage(arr, prot, false);
                case Enums.MessageType.ResendAll:
                    return new ResendAllMessage(arr, prot, false);
                default:
                    if (throwOnError)
                        throw new NotImplementedException();
                    return null;
            }
        }

        public byte[] ToArray()
        {
            // The frame is a two-byte big-endian length followed by the encoded command. For a
            // 20-character command, Size is 20, GetBytes gives 14 00, and the reversal makes it 00
            // 14. The prefix counts characters, which matches the payload length when the encoding
            // yields one byte per character.
            byte[] arr = Helper.GetGreekBytes(CommandString);
            var size = BitConverter.GetBytes(Size);
            
            //Platform is little-endian!
            Array.Reverse(size);
            var pSize = size.Length;
            // Grows the array by the prefix width, shifts the payload two bytes right, then writes
            // the prefix into the freed front.
            Array.Resize(ref arr, arr.Length + pSize);
            Buffer.BlockCopy(arr,0,arr,pSize, arr.Length - pSize);
            Buffer.BlockCopy(size,0, arr, 0, pSize);
            return arr;
        }
        #region IDisposable Support

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls no-ops; the handle is released from the shared
            // registry only on the disposing path.
            if (!disposedValue)
            {
                if (disposing)
                {
                    handler.Close(Handle, false);
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
