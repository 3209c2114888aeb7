using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.ComponentModel;
using Veldelor.RtuTerminal.Comm.Design;

namespace Veldelor.RtuTerminal.Comm
{
  /// <summary>
  /// Communicates over a IBM RS232 protocol.
  /// </summary>
  public class SerialComm : ConnectionFilter, IDisposable
  {
    /// <summary>
    /// Error returned when port not open.
    /// </summary>
    public const string PORT_CLOSED = "Serial port is closed";

    /// <summary>
    /// Wait 200 milliseconds before considering write a failure.
    /// </summary>
    public const int WRITE_TIMEOUT = 200;

    /// <summary>
    /// Creates a new serial communication object.
    /// </summary>
    /// <param name="port">The serial port.</param>
    public SerialComm(SerialPort port)
    {
      Port = port;
      // A write that blocks for more than 200 ms throws instead of holding up the sender.
      Port.WriteTimeout = WRITE_TIMEOUT;
      Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialComm"/> class.
    /// </summary>
    private SerialComm() : this(new SerialPort()) { }
   
    #region Properties
    
    /// <summary>
    /// Gets or sets the name of the port, e.g. COM1.
    /// </summary>
    /// <value>The name of the port.</value>
    [Category("Serial"),
      DisplayName("Port name"),
      Description("Com port name."),
      ToolboxItem(false),
      TypeConverter(typeof(ComPortConverter))]
    public string PortName 
    {
      get
      {
        return Port.PortName;
      }
      set
      {
        Port.PortName = value;
        OnInformationChanged(null);
      }
    }
    
    /// <summary>
    /// Gets or sets the baud rate of the connection.
    /// </summary>
    /// <value>The rate.</value>
    [Category("Serial"), 
      DisplayName("Baud rate"), 
      Description("Baud rate of the connection."), 
      ToolboxItem(false), 
      TypeConverter(typeof(BaudRateConverter))]
    public int BaudRate
    {
      get
      {
        return Port.BaudRate;
      }
      set
      {
        Port.BaudRate = value;
        OnInformationChanged(null);
      } 
    }

    /// <summary>
    /// Gets or sets the stop bits on the port.
    /// </summary>
    /// <value>The stop bits.</value>
    [Category("Serial"), 
      DisplayName("Stop bits"),
      Description("Stop bits of the port."), 
      ToolboxItem(false)]
    public StopBits StopBits
    {
      get
      {
        return Port.StopBits;
      }
      set
      {
        Port.StopBits = value;
        OnInformationChanged(null);
      }
    }
    
    /// <summary>
    /// Gets or sets a value indicating whether the DTR/DSR power 
    /// is enabled on the port.
    /// </summary>
    [Category("Serial"), 
      DisplayName("Enable DTR/DSR"),
      Description("Enable DTR/DRS on the port."),
      ToolboxItem(false)]
    public bool DtrEnable
    {
      get
      {
        return Port.DtrEnable;
      }
      set
      {
        Port.DtrEnable = value;
        OnInformationChanged(null);
      }
    }
    
    /// <summary>
    /// Gets or sets the parity of the port.
    /// </summary>
    [Category("Serial"), 
      DisplayName("Parity"),
      Description("Parity of the port."), 
      ToolboxItem(false)]
    public Parity Parity
    {
      get
      {
        return Port.Parity;
      }
      set
      {
        Port.Parity = value;
        OnInformationChanged(null);
      }
    }
    
    /// <summary>
    /// Gets or sets the databits of the port.
    /// </summary>
    [Category("Serial"),
      DisplayName("Data bits"),
      Description("Data bits of the serial connection."), 
      ToolboxItem(false)]
    public int DataBits
    {
      get
      {
        return Port.DataBits;
      }
      set
      {
        Port.DataBits = value;
        OnInformationChanged(null);
      }
    }

    /// <summary>
    /// Gets or sets the handshake method for the port.
    /// </summary>
    /// <value>The handshake method used.</value>
    [Category("Serial"),
      DisplayName("Handshaking"),
      Description("Serial connection handshaking."), 
      ToolboxItem(false)]
    public Handshake Handshaking
    {
      get
      {
        return Port.Handshake;
      }
      set
      {
        // Unlike the other settings, a handshake change does not raise InformationChanged.
        Port.Handshake = value;
      }
    }

    /// <summary>
    /// Gets or sets the port.
    /// </summary>
    /// <value>The port.</value>
    [Browsable(false)]
    public SerialPort Port 
    { 
      get; 
      set; 
    }

    #endregion
    
    /// <summary>
    /// Clears the send buffer.
    /// </summary>
    public override void ClearSendBuffer()
    {
      if (Port.IsOpen)
      {
        Port.DiscardOutBuffer();
      }

      base.ClearSendBuffer();
    }

    /// <summary>
    /// Does the Port.Write operation.
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <returns>The data that was sent.</returns>
    public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
    {
      try
      {
        Port.Write(data.ToArray(), 0, data.Count());
      }
      catch (InvalidOperationException)
      {
        HandleDisconnect();
      }

      return data;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="SerialComm"/> 
    /// is available.
    /// </summary>
    /// <value><c>true</c> if available; otherwise, <c>false</c>.</value>
    [Browsable(false)]
    public override bool IsAvailable
    {
      get
      {
        return Port.IsOpen;
      }
    }

    /// <summary>
    /// Handles the connect operation.
    /// </summary>
    /// <returns>Returns <see cref="ConnectionState.Closed"/> if connection is failed,
    /// otherwise <see cref="ConnectionState.Ready"/>.</returns>
    protected override ConnectionState HandleConnect()
    {
      try
      {
        /* Check if port is open, in that case don't do anything. */
        if (!Port.IsOpen)
        {
          // Opening a port that is already open would throw, so an open port is reused.
          Port.Open();
          // Mono's SerialPort never raises DataReceived; there a thread hands on what arrives.
          if (Type.GetType("Mono.Runtime") != null)
            new System.Threading.Thread(ReadWhileOpen) { IsBackground = true }.Start(Port.BaseStream);
        }
      }
      catch (Exception e)
      {
        ReceiveError(new FilterException("Exception occured during connection", e, this, false));
        return ConnectionState.Closed;
      }

      return ConnectionState.Ready;
    }

    /// <summary>
    /// Handles the disconnect operation.
    /// </summary>
    /// <returns>Always returns <see cref="ConnectionState.Closed"/>. 
    /// Port closing problems are caught.</returns>
    protected override ConnectionState HandleDisconnect()
    {
      try
      {
        Port.Close();
      }
      catch (Exception) { /* Event if port is closed, closing it again doesn't matter. */ }

      return ConnectionState.Closed;
    }

    /// <summary>
    /// Gets the comm information, i.e. how this protocol communicates.
    /// </summary>
    /// <returns>
    /// Text string 
    /// </returns>
    public override string GetInformation()
    {
      return ToString();
    }
    
    /// <summary>
    /// Handles the DataReceived event of the port.
    /// </summary>
    private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      /* Get the bytes from the serial port. */
      byte[] source = new byte[Port.BytesToRead];
      Port.Read(source, 0, source.Count());

      OnActivity(null);

      ReceiveData(source);
    }
    
    /// <summary>
    /// Calls the DataReceived handler while the port stays open on the given stream (for Mono).
    /// </summary>
    private void ReadWhileOpen(object stream)
    {
      try
      {
        while (Port.IsOpen && Port.BaseStream == stream)
        {
          if (Port.BytesToRead > 0) Port_DataReceived(Port, null); else System.Threading.Thread.Sleep(10);
        }
      }
      catch (Exception) { /* The port was closed between the checks. */ }
    }

    /// <summary>
    /// Flushes the last part of the receiver, by flushing the stream 
    /// with the actual hardware.
    /// </summary>
    public override void FlushReceiver()
    {
      Port.BaseStream.Flush();
      base.FlushReceiver();
    }

    /// <summary>
    /// Closes the specified filter.
    /// </summary>
    /// <param name="trickleDown">if set to <c>true</c> 
    /// the close command is trickled down to the layers beneath this filter.</param>
    public override void Close(bool trickleDown)
    {
      HandleDisconnect();
      base.Close(trickleDown);
    }

    /// <summary>
    /// Writes the XML elements of the filter.
    /// </summary>
    /// <param name="writer">The writer.</param>
    protected override void WriteXmlElements(XmlWriter writer)
    {
      base.WriteXmlElements(writer);
      writer.WriteStartElement("Port");
      writer.WriteAttributeString("portName", this.Port.PortName);
      writer.WriteAttributeString("baudRate", this.Port.BaudRate.ToString());
      writer.WriteAttributeString("parity", this.Port.Parity.ToString());
      writer.WriteAttributeString("dataBits", this.Port.DataBits.ToString());
      writer.WriteAttributeString("stopBits", this.Port.StopBits.ToString());
      writer.WriteAttributeString("handShake", this.Port.Handshake.ToString());
      writer.WriteAttributeString("dtrEnable", this.Port.DtrEnable.ToString());
      writer.WriteEndElement();
    }
    
    /// <summary>
    /// Reads the XML elements of the filter.
    /// </summary>
    /// <param name="reader">The reader.</param>
    protected override void ReadXmlElements(XmlReader reader)
    {
      base.ReadXmlElements(reader);
      XmlReader subTreeReader = reader.ReadSubtree();

      subTreeReader.Read();
      // Attributes are read from the "Port" element that WriteXmlElements writes; if it is
      // missing, GetAttribute returns null and the next statements throw.
      subTreeReader.ReadToDescendant("Port");
      
      // If a value is missing or malformed, reading stops there; settings already applied stay and
      // the rest keep their current values.
      try
      {
        Port.PortName = subTreeReader.GetAttribute("portName");
        Port.BaudRate = int.Parse(subTreeReader.GetAttribute("baudRate"));
        Port.Parity = (Parity)Enum.Parse(
                                typeof(Parity),
                                subTreeReader.GetAttribute("parity"));
        Port.DataBits = int.Parse(subTreeReader.GetAttribute("dataBits"));
        Port.StopBits = (StopBits)Enum.Parse(
                                typeof(StopBits),
                                subTreeReader.GetAttribute("stopBits"));
        Port.Handshake = (Handshake)Enum.Parse(
                                typeof(Handshake),
                                subTreeReader.GetAttribute("handShake"));
        Port.DtrEnable = bool.Parse(subTreeReader.GetAttribute("dtrEnable"));
      }
      catch (ArgumentNullException) 
      {
        /* Definition for Port.PortName is not allowed to be null. */
      }
      catch (FormatException)
      {
        /* Definition for reader.GetAttribute("baudRate") 
         * not allowed to be in wrong format. */
      }

      subTreeReader.Close();
    }
    
    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return string.Format("Serial: {0} {1} {2} {3} {4}",
        this.PortName, this.BaudRate, this.DataBits, this.StopBits, this.Parity);
    }
  }
}
