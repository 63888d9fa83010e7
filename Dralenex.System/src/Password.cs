/*
 * Base for stored passwords holding one encoded string. Subclasses supply Compare(string) and
 * Decrypt, which throw NotSupportedException here, and comparison of two instances is plain
 * equality of their encoded forms.
 */
using System;

namespace Dralenex.System
{
  public class Password
  {
    private string _EncryptedPassword;

    public Password(string encryptedPassword)
    {
      this._EncryptedPassword = encryptedPassword;
    }

    public virtual bool Compare(string plainPassword)
    {
      throw new NotSupportedException();
    }

    public bool Compare(Password password)
    {
      // Ordinal string equality; a null argument throws NullReferenceException.
      return this._EncryptedPassword == password.EncryptedPassword;
    }

    public virtual string Decrypt()
    {
      throw new NotSupportedException();
    }

    public string EncryptedPassword
    {
      get
      {
        return this._EncryptedPassword;
      }
      protected set
      {
        this._EncryptedPassword = value;
      }
    }
  }
}
