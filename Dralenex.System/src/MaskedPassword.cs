/*
 * Stores a password as the base64 of its UTF-8 bytes, so Decrypt restores it exactly and Compare
 * encodes the candidate and compares the encoded strings.
 */
using System;
using System.Text;

namespace Dralenex.System
{
  public class MaskedPassword : Password
  {
    public MaskedPassword(string encryptedPassword) : base(encryptedPassword)
    {
    }

    public override bool Compare(string plainPassword)
    {
      return Compare(MaskedPassword.Create(plainPassword));
    }

    public static MaskedPassword Create(string plainPassword)
    {
      // A null password is stored as the encoding of an empty string.
      if (plainPassword == null)
        plainPassword = "";
      return new MaskedPassword(Convert.ToBase64String(Encoding.UTF8.GetBytes(plainPassword)));
    }

    public override string Decrypt()
    {
      return Encoding.UTF8.GetString(Convert.FromBase64String(this.EncryptedPassword));
    }
  }
}
