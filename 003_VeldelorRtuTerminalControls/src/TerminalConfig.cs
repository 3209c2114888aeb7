/*
 * Holds the terminal's appearance, file-transfer and behavior settings, annotated for a property
 * grid, along with a most-recently-used list of macro files capped at MRU_MACROS_SIZE entries. The
 * list is kept newest first. The class serializes itself by hand through IXmlSerializable.
 * WriteXml puts the scalar settings as attributes on the enclosing element, then writes Font,
 * ForeColor and BackColor child elements, then the macro list. ReadXml walks that same sequence by
 * position, so the two methods must be changed together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Veldelor.Technology.UI.ComponentModel;

namespace Veldelor.RtuTerminal.Controls
{
	public class TerminalConfig : IXmlSerializable
	{
		public const int MRU_MACROS_SIZE = 5 ;
		/// <summary>
		/// Newest entry is at index 0. ReadXml replaces the whole list.
		/// </summary>
		List<string> mMRUMacros ;

		public TerminalConfig()
		{
			mMRUMacros = new List<string>() ;
			// Defaults apply only to font, colors and TFTP host. TFTPPort starts at 0 until
			// ReadXml supplies a value.
			ResetToDefault() ;
		}

		[DisplayName("Terminal font")]
		[Category("Appearance")]
		[Description("Font to use in the terminal.")]
		public Font TerminalFont
		{
			get;
			set ;
		}

		[DisplayName("Foreground color")]
		[Category("Appearance")]
		[Description("Text color in the terminal")]
		public Color ForeColor
		{
			get;
			set ;
		}

		[Description("Background color of the terminal")]
		[DisplayName("Background color")]
		[Category("Appearance")]
		public Color BackColor
		{
			get ;
			set ;
		}

		[Description("Host name for transferring files via TFTP when this is supported.")]
		[DisplayName("TFTP host name")]
		[Category("File transfer")]
		public string TFTPHost
		{
			get;
			set ;
		}

		[Description("Port number for transferring files via TFTP when this is supported.")]
		[DisplayName("TFTP port number")]
		[Category("File transfer")]
		public int TFTPPort
		{
			get;
			set ;
		}

		[DisplayName("Send LF with CR")]
		[Category("Behavior")]
		[Description("Whether or not to send a line-feed after a carriage-return.")]
		public bool SendLFWithCR
		{
			get ;
			set ;
		}

		[Description("Whether or not to wrap lines in the text display.")]
		[DisplayName("Wrap lines")]
		[Category("Behavior")]
		public bool WrapLines
		{
			get ;
			set ;
		}

		[Description("Trace target.")]
		[Editor(typeof(FilteredFileNameEditor), typeof(UITypeEditor))]
		[DisplayName("Trace target")]
		[Category("Behavior")]
		public string TraceTarget
		{
			get;
			set ;
		}

		/// <summary>
		/// Resets the appearance settings and the TFTP host to their default values.
		/// </summary>
		public void ResetToDefault()
		{
			TerminalFont = new Font("Courier New", 10F, FontStyle.Regular) ;
			ForeColor = Color.Black ;
			BackColor = Color.White ;
			TFTPHost = IPAddress.Loopback.ToString() ;
		}

		/// <summary>
		/// Adds a macro file to the Most Recently Used list.
		/// </summary>
		public void AddMacroFile(string fileName)
		{
			// Removing first moves an existing entry to the front instead of duplicating it: with
			// [a, b], adding "B" gives [B, a].
			RemoveMacroFile(fileName) ;

			mMRUMacros.Insert(0, fileName) ;
			// Keeps at most MRU_MACROS_SIZE entries. A sixth distinct file drops the oldest one at
			// index 5.
			if (mMRUMacros.Count > MRU_MACROS_SIZE)
			{
				mMRUMacros.RemoveRange(MRU_MACROS_SIZE, mMRUMacros.Count - MRU_MACROS_SIZE) ;
			}
		}

		/// <summary>
		/// Removes a file from the Most Recently Used list.
		/// </summary>
		public void RemoveMacroFile(string fileName)
		{
			// Matching is case-insensitive. fileName must not be null, since ToLower is called on
			// it.
			fileName = fileName.ToLower() ;
			mMRUMacros.RemoveAll(existing => existing.ToLower().Equals(fileName));
		}

		/// <summary>
		/// Clears the most recently used file list.
		/// </summary>
		public void ClearMacroFiles()
		{
			mMRUMacros.Clear() ;
		}

		/// <summary>
		/// Gets the Most Recently Used files.
		/// </summary>
		[Browsable(false)]
		public IEnumerable<string> MRUMacroFiles
		{
			get
			{
				// This is the live list typed as IEnumerable, not a snapshot. Adding or removing
				// while a caller enumerates makes that enumeration throw.
				return mMRUMacros.AsEnumerable() ;
			}
		}

		/// <summary>
		/// Returns null.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null ;
		}

		/// <summary>
		/// Reads the configuration from xml.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			// The subtree reader keeps reads inside this element. Its first Read lands on the
			// element itself so the attributes can be read.
			XmlReader subreader = reader.ReadSubtree() ;
			subreader.Read() ;
			bool sendLFWithCR ;
			// A missing or unparsable value leaves the out variable false.
			bool.TryParse(subreader.GetAttribute("sendLfWithCr"), out sendLFWithCR) ;
			SendLFWithCR = sendLFWithCR ;

			// A missing attribute yields null, which replaces the loopback default.
			TFTPHost = subreader.GetAttribute("tftpHost") ;
			int port ;
			// An absent attribute falls back to 69. A present but non-numeric value gives 0.
			int.TryParse(subreader.GetAttribute("tftpPort") ?? "69", out port) ;
			TFTPPort = port ;
			TraceTarget = subreader.GetAttribute("traceTarget") ;

			subreader.ReadToDescendant("Font") ;
			string familyName = subreader.GetAttribute("familyName") ;
			string fontSize = subreader.GetAttribute("size") ;
			// The size is parsed with the current culture, matching Size.ToString in WriteXml. A
			// missing attribute throws.
			TerminalFont = new Font(familyName, float.Parse(fontSize)) ;

			// Each call moves to the next sibling, so ForeColor must follow Font and BackColor
			// must follow ForeColor.
			ForeColor = ReadXmlColor(subreader, "ForeColor") ;
			BackColor = ReadXmlColor(subreader, "BackColor") ;

			//
			// Skip until we get to an array of strings.
			//
			subreader.Read() ;

			// Expects the ArrayOfString element that WriteXml serialized last.
			XmlSerializer serializer = new XmlSerializer(typeof(List<string>)) ;
			mMRUMacros = (List<string>)serializer.Deserialize(subreader) ;
			// Guards against a null result so the MRU methods always have a list.
			mMRUMacros = mMRUMacros != null ? mMRUMacros : new List<string>() ;
			subreader.Close() ;

			// Closing the subtree leaves the outer reader on this element's end. This Read moves
			// past it, as IXmlSerializable readers must.
			reader.Read() ;		// Read past the end element.

		}

		/// <summary>
		/// If no sibling with this name follows, the attributes come back null and int.Parse
		/// throws.
		/// </summary>
		private static Color ReadXmlColor(XmlReader reader, string name)
		{
			reader.ReadToNextSibling(name) ;

			string a = reader.GetAttribute("a") ;
			string r = reader.GetAttribute("r") ;
			string g = reader.GetAttribute("g") ;
			string b = reader.GetAttribute("b") ;

			return Color.FromArgb(int.Parse(a), int.Parse(r), int.Parse(g), int.Parse(b)) ;
		}

		/// <summary>
		/// Writes the configuration to xml.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			// Attributes must come before any child element, because they attach to the start
			// element the caller already opened.
			writer.WriteAttributeString("sendLfWithCr", SendLFWithCR.ToString()) ;
			// Null is written as an empty string, so it reads back as "" rather than null.
			writer.WriteAttributeString("tftpHost", TFTPHost ?? "") ;
			writer.WriteAttributeString("tftpPort", TFTPPort.ToString()) ;
			writer.WriteAttributeString("traceTarget", TraceTarget ?? "") ;

			writer.WriteStartElement("Font") ;
			writer.WriteAttributeString("familyName", TerminalFont.Name) ;
			writer.WriteAttributeString("size", TerminalFont.Size.ToString()) ;
			writer.WriteEndElement() ;

			WriteXmlColor(writer, "ForeColor", ForeColor) ;
			WriteXmlColor(writer, "BackColor", BackColor) ;

			XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
			serializer.Serialize(writer, mMRUMacros) ;
		}

		/// <summary>
		/// Stores only the four byte components, so a named color reads back as a plain ARGB color
		/// without its name.
		/// </summary>
		private static void WriteXmlColor(XmlWriter writer, string name, Color color)
		{
			writer.WriteStartElement(name) ;
			writer.WriteAttributeString("a", color.A.ToString()) ;
			writer.WriteAttributeString("r", color.R.ToString()) ;
			writer.WriteAttributeString("g", color.G.ToString()) ;
			writer.WriteAttributeString("b", color.B.ToString()) ;
			writer.WriteEndElement() ;
		}
	}
}
