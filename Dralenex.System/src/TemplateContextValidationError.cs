/*
 * Holds a fixed message string for a validation error, exposed both through the Message property
 * and through ToString.
 */
namespace Dralenex.System
{
	public class TemplateContextValidationError
	{
		private string _Message;

		public TemplateContextValidationError(string message)
		{
			this._Message = message;
		}

		public string Message
		{
			get
			{
				return this._Message;
			}
		}

		public override string ToString()
		{
			return this._Message;
		}
	}
}
