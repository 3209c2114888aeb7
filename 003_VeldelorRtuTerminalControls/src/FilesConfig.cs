namespace Veldelor.RtuTerminal.Controls
{
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Detta är innehållet i xml filen som sparar när transfer-filerna senast var valda och om filerna var tick:ade i rutan.
    /// </summary>
    public class FilesConfig : IXmlSerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FilesConfig"/> class.
        /// </summary>
        public FilesConfig()
        {
            this.CheckedPCItems = new List<string>();
            this.CheckedRTUItems = new List<string>();
        }

        /// <summary>
        /// Behövs implementeras för IXmlSerializable enligt MSDN
        /// </summary>
        /// <returns>Returnerar alltid null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Gets or sets senaste sökvägen (lastPCPath) i transfer-panelen.
        /// </summary>
        public string LastPCPath { get; set; }

        /// <summary>
        /// Gets or sets senaste sökvägen (lastRTUPath) i transfer-panelen.
        /// </summary>
        public string LastRTUPath { get; set; }

        /// <summary>
        /// Gets or sets alla valda filer i datorn i transfer-panelen.
        /// </summary>
        public List<string> CheckedPCItems { get; set; }

        /// <summary>
        /// Gets or sets alla valda filer i RTU:n i transfer-panelen.
        /// </summary>
        public List<string> CheckedRTUItems { get; set; }

        /// <summary>
        /// Läser in inställningarna från xml.
        /// </summary>
        /// <param name="reader">XmlReader</param>
        public void ReadXml(XmlReader reader)
        {
            // The read order must mirror WriteXml: attributes on the wrapper element, then the PC
            // list, then the RTU list.
            XmlSerializer ser = new XmlSerializer(typeof(List<string>));
            var subTreeReader = reader.ReadSubtree();
            // This moves onto the wrapper element, the only place the two path attributes can be
            // read.
            subTreeReader.Read();
            this.LastPCPath = subTreeReader.GetAttribute("lastPCPath");
            this.LastRTUPath = subTreeReader.GetAttribute("lastRTUPath");
            subTreeReader.Read();

            // This steps into the PCCheckedPaths element so the serializer starts on the list
            // element inside it.
            subTreeReader.Read();
            this.CheckedPCItems = (List<string>)ser.Deserialize(subTreeReader);
            subTreeReader.Read();
            subTreeReader.Read();

            this.CheckedRTUItems = (List<string>)ser.Deserialize(subTreeReader);
            // Closing the subtree reader leaves the outer reader on the wrapper's end element, so
            // the next Read moves past this object.
            subTreeReader.Close();
            reader.Read();
        }

        /// <summary>
        /// Skriver inställningarna till xml.
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        public void WriteXml(XmlWriter writer)
        {
            // Attributes must be written before any child element, because the writer cannot add
            // attributes once element content has started.
            writer.WriteAttributeString("lastPCPath", this.LastPCPath);
            writer.WriteAttributeString("lastRTUPath", this.LastRTUPath);
            XmlSerializer ser = new XmlSerializer(typeof(List<string>));
            // These element names and their order are what ReadXml steps through.
            writer.WriteStartElement("PCCheckedPaths");
            ser.Serialize(writer, this.CheckedPCItems);
            writer.WriteEndElement();

            writer.WriteStartElement("RTUCheckedPaths");
            ser.Serialize(writer, this.CheckedRTUItems);
            writer.WriteEndElement();
        }
    }
}
