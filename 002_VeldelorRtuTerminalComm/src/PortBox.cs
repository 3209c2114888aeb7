/*
 * Copies a SerialPort's settings into read-only properties when constructed. The copy is then
 * either written into a SerialComm link or used to build a new SerialPort. The source port itself
 * is not kept.
 */
using System;
using System.IO.Ports;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// The settings of one serial port configuration, kept apart from the port they were read
    /// from.
    /// </summary>
    public class PortBox
    {
        public PortBox(SerialPort port)
        {
            // All values are copied once here, so later changes to the source port are not seen.
            PortName = port.PortName;
            BaudRate = port.BaudRate;
            DataBits = port.DataBits;
            Parity = port.Parity;
            StopBits = port.StopBits;
            Handshake = port.Handshake;
            DtrEnable = port.DtrEnable;
            RtsEnable = port.RtsEnable;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; private set; }
        public int DataBits { get; private set; }
        public Parity Parity { get; private set; }
        public StopBits StopBits { get; private set; }
        public Handshake Handshake { get; private set; }
        public bool DtrEnable { get; private set; }
        public bool RtsEnable { get; private set; }

        /// <summary>
        /// Writes the settings into a serial link.
        /// </summary>
        public void CopySettings(SerialComm serialComm)
        {
            serialComm.PortName = PortName;
            serialComm.BaudRate = BaudRate;
            serialComm.DataBits = DataBits;
            serialComm.Parity = Parity;
            serialComm.StopBits = StopBits;
            serialComm.Handshaking = Handshake;
            serialComm.DtrEnable = DtrEnable;
        }

        /// <summary>
        /// Gets a new, closed serial port with the settings.
        /// </summary>
        public SerialPort getPort()
        {
            // This SerialPort constructor takes the name, rate, parity, data bits and stop bits,
            // so handshake, DTR and RTS are set afterwards. The port is returned unopened, and the
            // caller opens and disposes it.
            SerialPort port = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
            port.Handshake = Handshake;
            port.DtrEnable = DtrEnable;
            port.RtsEnable = RtsEnable;
            return port;
        }

        public override string ToString()
        {
            // DTR appears as True or False.
            return String.Format("Port: {0} Baud rate: {1} Data bits: {2} Parity: {3} Stop bits: {4} Handshake: {5} DTR: {6}",
                PortName, BaudRate, DataBits, Parity, StopBits, Handshake, DtrEnable);
        }
    }
}
