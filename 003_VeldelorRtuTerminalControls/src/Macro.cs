/*
 * Holds a named command string bound to a keyboard shortcut, plus a flag that asks for the command
 * handler to be activated first. It reads and writes itself as one XML element. The name, shortcut
 * and flag are attributes, and the command is the element's text.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Veldelor.RtuTerminal.Controls
{
    public class Macro : IXmlSerializable
    {
        public Macro()
        {
        }

        public String Name { get; set; }
        public String Command { get; set; }
        public Keys Shortcut { get; set; }
        [Description("Indicates whether or not the command handler should be activated before the macro executes.")]
        [DisplayName("Activate Command Handler")]
        public bool UseCommandHandler { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            Name = reader.GetAttribute("name");
            // Enum.Parse throws when the shortcut attribute is missing or is not a Keys name.
            // Combined keys written by Keys.ToString, such as "F1, Control", parse back to the
            // same flags.
            Shortcut = (Keys)Enum.Parse(typeof(Keys), reader.GetAttribute("shortcut"));
            bool useCommandHandler;
            // A missing attribute counts as "False". A value that cannot be parsed also leaves
            // false, because TryParse sets its output to false on failure.
            bool.TryParse(reader.GetAttribute("useCmdHandler") ?? bool.FalseString, out useCommandHandler);
            UseCommandHandler = useCommandHandler;
            reader.MoveToElement();
            // Reads the element's text as the command and moves the reader past the element's end
            // tag.
            Command = reader.ReadElementContentAsString();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("shortcut", Shortcut.ToString());
            writer.WriteAttributeString("useCmdHandler", UseCommandHandler.ToString());
            // The format call turns a null Command into an empty string.
            writer.WriteString(string.Format("{0}", Command));
        }
    }
}
