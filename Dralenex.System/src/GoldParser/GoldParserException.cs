// Stands in for the GOLD Parser Engine's exception type (not served as a package): thrown when a
// compiled grammar table (CGT v1) can't be read.
namespace GoldParser
{
	using System;

	public class GoldParserException : Exception
	{
		public GoldParserException(string message)
			: base(message)
		{
		}
	}
}
