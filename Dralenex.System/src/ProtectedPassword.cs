/*
 * Stores a password encrypted with DPAPI at LocalMachine scope and then base64 encoded, so only
 * the machine that protected it can decrypt it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dralenex.System
{
  public class ProtectedPassword : Password
  {
    public ProtectedPassword(string encryptedPassword) : base(encryptedPassword)
    {
    }

    public override bool Compare(string plainPassword)
    {
      // Compares by decrypting, since protecting the same text again yields different bytes; a
      // null candidate counts as empty.
      return Decrypt() == (plainPassword ?? "");
    }

    public static ProtectedPassword Create(string plainPassword)
    {
      if (plainPassword == null)
        plainPassword = "";
      // No extra entropy is supplied, so Decrypt must also pass null for the unprotect to succeed.
      return new ProtectedPassword(Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainPassword), (byte[])null, DataProtectionScope.LocalMachine)));
    }

    public override string Decrypt()
    {
      return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(this.EncryptedPassword), (byte[])null, DataProtectionScope.LocalMachine));
    }
  }
}
