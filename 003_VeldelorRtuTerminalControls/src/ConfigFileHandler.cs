/*
 * Loads and saves a configuration file that holds four sections (terminal, communications, files
 * and the extra-info filter) as one XML document. Load and Save open the file at FilePath with
 * shared reader and writer settings, then hand over to ReadXml and WriteXml. Those two handle the
 * sections in the same fixed order, with one XmlSerializer per section type. Failures are handled
 * differently on the two paths: a section that cannot be read becomes default(T), while a section
 * that cannot be written makes the save throw.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Veldelor.RtuTerminal.Comm;

namespace Veldelor.RtuTerminal.Controls
{
    public class ConfigFileHandler : IXmlSerializable
    {
        /// <summary>
        /// Shared by all instances. Skipping comments, processing instructions and whitespace lets
        /// each section deserializer start directly on the next section element.
        /// </summary>
        private static XmlReaderSettings mRdrSettings;
        private static XmlWriterSettings mWtrSettings;

        static ConfigFileHandler()
        {
            mRdrSettings = new XmlReaderSettings()
            {
                CloseInput = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
            };

            mWtrSettings = new XmlWriterSettings()
            {
                CloseOutput = true,
                Indent = true,
                NewLineOnAttributes = true,
            };
        }

        public ConfigFileHandler()
        {
        }

        public ConfigFileHandler(string filePath)
            : this()
        {
            FilePath = filePath;
        }

        public String FilePath
        {
            get;
            set;
        }

        public TerminalConfig Terminal
        {
            get;
            set;
        }

        public CommunicationsHandler Comm 
        { 
            get;
            set;
        }

        public FilesConfig Files
        {
            get;
            set;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void Load()
        {
            using (XmlReader rdr = XmlReader.Create(FilePath, mRdrSettings))
                ReadXml(rdr);
        }

        public void Save()
        {
            using (XmlWriter wtr = XmlWriter.Create(FilePath, mWtrSettings))
                WriteXml(wtr);
        }

        public void ReadXml(XmlReader reader)
        {
            // Steps into the root element without checking its name. The matching end element is
            // not read here.
            reader.ReadStartElement();

            // Each call reads the next element in sequence, so this order must match the order
            // used in WriteXml.
            Terminal = Deserialize<TerminalConfig>(reader);
            Comm = Deserialize<CommunicationsHandler>(reader);
            Files = Deserialize<FilesConfig>(reader);
            ExtraInfo = Deserialize<ExtraInfoFilter>(reader);
        }

        private T Deserialize<T>(XmlReader reader)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                return (T)ser.Deserialize(reader);
            }
            catch (Exception)
            {
                // A section that fails to read becomes default(T) (null for a class type) instead
                // of failing the whole load, so callers must expect missing sections.
                return default(T);
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes the root element. ReadXml accepts any root name, so only this side fixes it.
            writer.WriteStartElement("Configuration");

            Serialize<TerminalConfig>(writer, Terminal);
            Serialize<CommunicationsHandler>(writer, Comm);
            Serialize<FilesConfig>(writer, Files);
            Serialize<ExtraInfoFilter>(writer, ExtraInfo);

            writer.WriteEndElement();
        }

        private void Serialize<T>(XmlWriter writer, T obj)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                // A section that cannot be written fails the save as a file error, which the
                // callers report, instead of leaving the section out of the file unseen.
                ser.Serialize(writer, obj);
            }
            catch(Exception e)
            {
                throw new IOException("The " + typeof(T).Name + " section could not be written: " + e.Message, e);
            }
        }

        public ExtraInfoFilter ExtraInfo { get; set; }
    }
}
