/*
 * Exposes password operations to scripts. One function reads a named password from the
 * configuration and decrypts it; the others wrap a string in one of three password types and
 * return that type's EncryptedPassword text.
 */
using System;
using System.Web;
using System.Web.Security;

namespace Dralenex.System {
	[ScriptFunctions ("Password")]
	public static class PasswordFunctions {

		[Nonpublic]
		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given the name of a password, returns the password.")]
		public static ScriptValue GetPassword (Configuration configuration, ScriptValue name) {
			// The name, as text, indexes configuration.Passwords, and the decrypted text of that
			// entry is returned.
			return configuration.Passwords[name.AsString ()].Decrypt ();
		}

		[Nonpublic]
		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a string value and a salt value, returns a hashed string.")]
		public static ScriptValue HashPassword (Configuration configuration, ScriptValue password, ScriptValue salt) {
			// A null password or salt gives null without creating a hash.
			if (password.IsNull || salt.IsNull)
				return ScriptValue.Null;
			HashedPassword pw = HashedPassword.Create (password.AsString (), salt.AsString ());
			return pw.EncryptedPassword;
		}

		[Nonpublic]
		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a string value, returns an obfuscated string.")]
		public static ScriptValue MaskPassword (Configuration configuration, ScriptValue password) {
			// Null input returns null here and in ProtectPassword.
			if (password.IsNull)
				return ScriptValue.Null;
			MaskedPassword pw = MaskedPassword.Create (password.AsString ());
			return pw.EncryptedPassword;
		}

		[Nonpublic]
		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a string value, returns an encrypted string which can only be unencrypted on the machine it was encrypted on.")]
		public static ScriptValue ProtectPassword (Configuration configuration, ScriptValue password) {
			if (password.IsNull)
				return ScriptValue.Null;
			ProtectedPassword pw = ProtectedPassword.Create (password.AsString ());
			return pw.EncryptedPassword;
		}
	}
}
