/*
 * Inserts a time stamp, encoded with the filter's encoding, before the first byte of each received
 * line while the filter is connected; otherwise received bytes pass straight to the base filter.
 * The line position lives in mAtLineStart and persists across HandleReceive calls, so a line split
 * over several chunks gets only one stamp. Connecting resets that position. The stamp format and
 * the active flag are saved and restored as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// Puts a time stamp in front of every new line of received text while connected (active).
    /// Sent data passes unchanged.
    /// </summary>
    public class ExtraInfoFilter : ConnectionFilter {
        public const string DEFAULT_FORMAT = "yyyy-MM-dd HH:mm:ss ";

        private Encoding mEncoding;
        /// <summary>
        /// True when the next received byte starts a line. The stamp is written only when that byte
        /// arrives, so a trailing newline does not stamp an empty line at once.
        /// </summary>
        private bool mAtLineStart;

        private ExtraInfoFilter()
            : this(Encoding.Default) {
        }

        public ExtraInfoFilter(Encoding encoding) {
            mEncoding = encoding;
            mAtLineStart = true;
            TimeStampFormat = DEFAULT_FORMAT;
        }

        /// <summary>
        /// Date and time format of the stamp, as for DateTime.ToString.
        /// </summary>
        public string TimeStampFormat { get; set; }

        /// <summary>
        /// Whether stamps are added; the same as connecting or disconnecting the filter.
        /// </summary>
        public bool Active {
            get { return Connected == ConnectionState.Ready; }
            set {
                if (value)
                    Connect();
                else
                    Disconnect();
            }
        }

        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data) {
            if (!Active) {
                return base.HandleReceive(data);
            }
            List<byte> stamped = new List<byte>();
            foreach (byte b in data) {
                if (mAtLineStart) {
                    // Each line is stamped with the time its first byte is processed, not the time
                    // the line ends.
                    stamped.AddRange(mEncoding.GetBytes(DateTime.Now.ToString(TimeStampFormat)));
                    mAtLineStart = false;
                }
                stamped.Add(b);
                // Only LF ends a line. For "A\r\nB" a stamp goes before A and another before B,
                // and the CR stays in the first line.
                if (b == '\n') {
                    mAtLineStart = true;
                }
            }
            return base.HandleReceive(stamped);
        }

        public const string FORMAT_ATTR = "timeStampFormat";
        public const string ACTIVE_ATTR = "active";
        protected override void WriteXmlAttributes(XmlWriter writer) {
            base.WriteXmlAttributes(writer);
            writer.WriteAttributeString(FORMAT_ATTR, TimeStampFormat);
            // bool.ToString writes "True" or "False", which ReadXmlAttributes compares without
            // regard to case.
            writer.WriteAttributeString(ACTIVE_ATTR, Active.ToString());
        }
        protected override void ReadXmlAttributes(XmlReader reader) {
            base.ReadXmlAttributes(reader);
            TimeStampFormat = reader.GetAttribute(FORMAT_ATTR) ?? DEFAULT_FORMAT;
            // A missing or unrecognised value reads as false, so it disconnects the filter.
            Active = "True".Equals(reader.GetAttribute(ACTIVE_ATTR), StringComparison.OrdinalIgnoreCase);
        }

        protected override ConnectionState HandleConnect() {
            // The position is reset here, so the first byte after a reconnect is stamped even if
            // the last connection ended partway through a line.
            mAtLineStart = true;
            return ConnectionState.Ready;
        }

        protected override ConnectionState HandleDisconnect() {
            return ConnectionState.Closed;
        }

        public const string INFO_INFO = "Time stamps in the format {0}";
        public override string GetInformation() {
            return string.Format(INFO_INFO, TimeStampFormat);
        }

        public override string ToString() {
            return GetInformation();
        }
    }
}
