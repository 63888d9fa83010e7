/*
 * Wraps a string as a Tag, with implicit conversions both ways and ToString returning the wrapped
 * text.
 */
namespace Dralenex.System
{
	public class Tag
	{
		private string _Tag;

		public Tag(string tag)
		{
			this._Tag = tag;
		}

		public static implicit operator Tag(string s)
		{
			return new Tag(s);
		}

		public static implicit operator string(Tag t)
		{
			return t._Tag;
		}

		public override string ToString()
		{
			return this._Tag;
		}
	}
}
