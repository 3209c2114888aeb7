/*
 * Logs the bytes passing through the filter chain to a file and hands them on unchanged.
 * Connecting opens the file in append mode and disconnecting closes it. Each received or sent
 * chunk is written and flushed at once when tracing is enabled for its direction. When
 * NewTraceFileMillis is positive, file names are built from TraceTarget plus a timestamp, and a
 * new file is started once that interval has passed since the last one was opened.
 */
using System;
using Veldelor.Technology;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;

namespace Veldelor.RtuTerminal.Comm
{
    public class TracerFilter : ConnectionFilter {
        public bool TracingReceive { get; set; }
        public bool TracingSend { get; set; }
        public string TraceTarget { get; set; }
        public int NewTraceFileMillis { get; set; }
        public DateTime LastTraceFile { get; private set; }

        public const string FILE_ERROR = "File is already open.";
        public const string SEND_PREFIX = "<";
        public const string RECEIVE_PREFIX = ">";

        private FileStream mTraceFile;
        private TriState mLastWroteReceive;

        private TracerFilter()
            : this("") {
        }

        /// <summary>
        /// By default received data is traced and sent data is not, and all output goes to the
        /// single file named by TraceTarget.
        /// </summary>
        public TracerFilter(string traceTarget) {
            TraceTarget = traceTarget;
            mLastWroteReceive = TriState.Unknown;
            TracingReceive = true;
            NewTraceFileMillis = 0;
        }

        public TracerFilter(string traceTarget, bool traceReceive, bool traceSend)
            : this(traceTarget) {
            TracingReceive = traceReceive;
            TracingSend = traceSend;
        }

        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data) {
            if (IsFileOpen() && TracingReceive) {
                TestTimeExceeded();
                if (mLastWroteReceive != TriState.Yes) {
                    mLastWroteReceive = TriState.Yes;
                }
                // Received bytes are re-encoded from code page 850 to the system default encoding,
                // while sent bytes are written as they are.
                byte[] convertedData = Encoding.Convert(Encoding.GetEncoding(850), Encoding.Default, data.ToArray());
                // The whole converted text is written; a multi-byte default encoding makes it longer
                // than the input.
                mTraceFile.Write(convertedData, 0, convertedData.Length);
                mTraceFile.Flush();
            }
            // Data is handed to the base whether or not it was traced.
            return base.HandleReceive(data);
        }
        public override IEnumerable<byte> HandleSend(IEnumerable<byte> data) {
            if (IsFileOpen() && TracingSend) {
                TestTimeExceeded();
                if (mLastWroteReceive != TriState.No) {
                    mLastWroteReceive = TriState.No;
                }
                mTraceFile.Write(data.ToArray(), 0, data.Count());
                mTraceFile.Flush();
            }
            return base.HandleSend(data);
        }

        private bool IsFileOpen() {
            // After Close the stream is still referenced, but FileStream reports CanWrite as
            // false, so tracing stops without the field being cleared.
            return mTraceFile != null && mTraceFile.CanWrite;
        }

        private void TestTimeExceeded() {
            // With the default of 0 ms any elapsed time qualifies, so the same TraceTarget file is
            // closed and reopened for append before most writes.
            if ((DateTime.Now - LastTraceFile).TotalMilliseconds > NewTraceFileMillis && mTraceFile != null) {
                Open();
            }
        }

        private void Open() {
            Close();
            // The timestamp is set before the new file is created, so the next interval is
            // measured from this open.
            LastTraceFile = DateTime.Now;
            SetTraceFile();
        }

        private void SetTraceFile() {
            string fileName;
            if (NewTraceFileMillis > 0) {
                DateTime now = DateTime.Now;
                // Two opens within the same second produce the same name, and FileMode.Append then
                // continues writing to that file.
                fileName = TraceTarget + now.ToString("ddMMyyyy_HHmmss") + ".txt";
            } else
                fileName = TraceTarget;

            // A failure here propagates out of Connect and leaves Connected unchanged, because the
            // assignment never happens.
            mTraceFile = new FileStream(fileName, FileMode.Append, FileAccess.Write);
        }

        private void Close() {
            if (mTraceFile != null) {
                try {
                    mTraceFile.Close();
                } catch (Exception ) {
                }
            }
        }

        public const string TRACETARGET_ATTR = "traceTarget";
        protected override void WriteXmlAttributes(XmlWriter writer) {
            base.WriteXmlAttributes(writer);
            writer.WriteAttributeString(TRACETARGET_ATTR, TraceTarget);
        }
        protected override void ReadXmlAttributes(XmlReader reader) {
            base.ReadXmlAttributes(reader);
            // TraceTarget is the only setting this class persists; the tracing flags and the
            // interval are not read here, and a missing attribute yields null.
            TraceTarget = reader.GetAttribute(TRACETARGET_ATTR);
        }

        protected override ConnectionState HandleConnect() {
            Open();
            return ConnectionState.Ready;
        }

        protected override ConnectionState HandleDisconnect() {
            Close();
            return ConnectionState.Closed;
        }

        public const string TRACE_INFO = "Tracing communication to {0}";
        public override string GetInformation() {
            return string.Format(TRACE_INFO, TraceTarget);
        }

        public override string ToString() {
            return GetInformation();
        }
    }
}
