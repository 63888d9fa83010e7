/*
 * Stores a salted, iterated SHA-1 digest of a password and checks a candidate by hashing it with
 * the same salt and comparing the encoded digests. The digest cannot be reversed, so Decrypt keeps
 * the base behaviour and throws NotSupportedException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dralenex.System
{
  public class HashedPassword : Password
  {
    private string _Salt;

    public HashedPassword(string encryptedPassword, string salt) : base(encryptedPassword)
    {
      _Salt = salt;
    }

    public override bool Compare(string plainPassword)
    {
      return Compare(HashedPassword.Create(plainPassword, _Salt));
    }

    public static HashedPassword Create(string plainPassword)
    {
      // Eight random bytes give a 12-character base64 salt, so equal passwords get different
      // digests.
      byte[] randomBytes = new byte[8];
      (new RNGCryptoServiceProvider()).GetBytes(randomBytes);
      return HashedPassword.Create(plainPassword, Convert.ToBase64String(randomBytes));
    }

    public static HashedPassword Create(string plainPassword, string salt)
    {
      if (plainPassword == null)
        plainPassword = "";
      SHA1CryptoServiceProvider cryptoServiceProvider = new SHA1CryptoServiceProvider();
      byte[] bytes = Encoding.UTF8.GetBytes(plainPassword + salt);
      // Hashes the UTF-8 bytes of password followed by salt, then rehashes the result, for 1001
      // SHA-1 rounds in all.
      for (int index = 1; index <= 1001; ++index)
        bytes = cryptoServiceProvider.ComputeHash(bytes);
      return new HashedPassword(Convert.ToBase64String(bytes), salt);
    }

    public string Salt
    {
      get
      {
        return this._Salt;
      }
    }
  }
}
