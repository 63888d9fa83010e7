namespace Dralenex.System
{
    /// <summary>
    /// Represents a password that is stored in plain text.
    /// </summary>
    public class PlainPassword : Password
    {
		public PlainPassword (string encryptedPassword)
			: base (encryptedPassword)
		{
		}

		/// <summary>
		/// Compare the given plain text password with the decrypted password.
		/// </summary>

		public override bool Compare(string plainPassword)
		{
			return Compare (Create (plainPassword));
		}

		/// <summary>
		/// Create a password with the given plain text password.
		/// </summary>

		public static PlainPassword Create(string plainPassword)
		{
			return new PlainPassword (plainPassword);
		}

		/// <summary>
		/// Decrypt the password.
		/// </summary>

		public override string Decrypt()
		{
			return EncryptedPassword;
		}
	}
}
