/*
 * Cell type codes of the XML workbook format; XmlEnum maps each short code to a member, while
 * Double has none and serializes under its own name.
 */
using System;
using System.Xml.Serialization;

namespace Net.SourceForge.Koogra.Excel2007.OX
{
	#region Enums

	public enum OXCellType
	{
		[XmlEnum("n")]
			Number,
		[XmlEnum("str")]
			String,
		[XmlEnum("b")]
			Boolean,
		[XmlEnum("e")]
			Error,
		[XmlEnum("inlineStr")]
			InlineString,
		[XmlEnum("s")]
			SharedString,
		Double
	}

	#endregion
}
