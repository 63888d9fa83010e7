/*
 * Holds the configuration and user that a script function runs for. Equality and the hash code are
 * built from the same two inputs: the configuration, compared with !=, and the user's Id.
 */
namespace Dralenex.System
{
	public sealed class ScriptFunctionContext
	{
		private Configuration _Configuration;
		private User _User;
		
		public ScriptFunctionContext(Configuration configuration, User user)
		{
			this._Configuration = configuration;
			this._User = user;
		}

		public Configuration Configuration
		{
			get
			{
				return this._Configuration;
			}
		}

		public override bool Equals(object o)
		{
			// Only another ScriptFunctionContext compares by value; anything else, including null,
			// falls back to reference equality.
			if (o != null && o.GetType() == typeof(ScriptFunctionContext))
				return this.Equals((ScriptFunctionContext) o);
			
			return base.Equals(o);
		}

		public bool Equals(ScriptFunctionContext context)
		{
			if (this._Configuration != context._Configuration)
				return false;
			
			if (this._User.Id != context._User.Id)
				return false;
			
			return true;
		}

		public override int GetHashCode()
		{
			int hash_code = 17;
			hash_code = hash_code * 37 + this._Configuration.GetHashCode();
			hash_code = hash_code * 37 + this._User.Id.GetHashCode();
			
			return hash_code;
		}

		public User User
		{
			get
			{
				return this._User;
			}
		}
	}
}
