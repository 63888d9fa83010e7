/*
 * Exception that registers itself under a random handle in a process-wide table when it is
 * constructed. A later request can find it again from that handle, passed in the query string or
 * in a form field under HandleKey.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Security.Cryptography;

namespace Dralenex.System
{
  [Serializable]
  public class UserException : Exception
  {
    public const string HandleKey = "__Exception";

    private static Dictionary<string, UserException> __Exceptions;
    private static object __ExceptionsLock = new object();

    private string _Handle;
    private string _Type;
    private HttpContext _HttpContext;
    private string _Url;
    private DateTime _CreatedOn;
    private object _Data;

    public UserException(string type, string message) :
      base(message)
    {
      _Handle = _CreateHandle();
      _Type = type;
      _CreatedOn = DateTime.Now;

      // Registration happens in the constructor, so __Initialize must have run before any
      // UserException is created.
      lock (__ExceptionsLock)
        __Exceptions.Add(_Handle, this);
    }

    /// <summary>
    /// Exposes only Message, matched case-insensitively; any other key yields null.
    /// </summary>
    public object this[string index]
    {
      get
      {
        if (index.Equals("Message", StringComparison.OrdinalIgnoreCase))
          return Message;

        return null;
      }
    }

    private string _CreateHandle()
    {
      var g = new RNGCryptoServiceProvider();
      var data = new byte[12];
      g.GetBytes(data);

      // Twelve random bytes give sixteen base64 characters, and replacing / and + makes the handle
      // usable in a URL.
      return Convert.ToBase64String(data).Replace('/', '_').Replace('+', '-').Trim('=');
    }

    public object Data
    {
      get { return _Data; }
      set { _Data = value; }
    }

    public static UserException GetException(string handle)
    {
      // Null, empty or unknown handles all return null.
      lock (__ExceptionsLock)
        return !String.IsNullOrEmpty(handle) && __Exceptions.ContainsKey(handle) ? __Exceptions[handle] : null;
    }

    public string Handle
    {
      get { return _Handle; }
    }

    public HttpContext HttpContext
    {
      get { return _HttpContext; }
      set { _HttpContext = value; }
    }

    [InvokeDuringInitialization]
    static void __Initialize()
    {
      __Exceptions = new Dictionary<string, UserException>();
    }

    public static UserException Restore(NameValueCollection queryString, NameValueCollection form)
    {
      // The query string wins; the form is read only when the query string carries no handle.
      string handle = queryString[HandleKey];
      if (String.IsNullOrEmpty(handle))
        handle = form[HandleKey];

      return GetException(handle);
    }

    public string Type
    {
      get { return _Type; }
    }

    public string Url
    {
      get { return _Url; }
      set { _Url = value; }
    }
  }
}
