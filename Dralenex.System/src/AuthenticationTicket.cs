using System;
using System.Security.Cryptography;

namespace Dralenex.System
{
  /// <summary>
  /// Represents the reason a <see cref="User"/> is considered authenticated.
  /// </summary>
  public class AuthenticationTicket
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationTicket"/>
    /// class.
    /// </summary>
    /// <param name="user">
    ///   The authenticated <see cref="User"/>.
    /// </param>
    /// <param name="authenticationMethod">
    ///   The authentication method used.
    /// </param>
    /// <param name="ipAddress">
    ///   IP address of the user's computer.
    /// </param>
    public AuthenticationTicket(User user, String authenticationMethod, String ipAddress)
      : this(CreateId(), user, authenticationMethod, ipAddress)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationTicket"/>
    /// class.
    /// </summary>
    /// <param name="id">
    ///   The id of the login.
    /// </param>
    /// <param name="user">
    ///   The authenticated <see cref="User"/>.
    /// </param>
    /// <param name="authenticationMethod">
    ///   The authentication method used.
    /// </param>
    /// <param name="ipAddress">
    ///   IP address of the user's computer.
    /// </param>
    public AuthenticationTicket(String id, User user, String authenticationMethod, String ipAddress)
      : this(id, user, authenticationMethod, ipAddress, DateTime.Now)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationTicket"/>
    /// class.
    /// </summary>
    /// <param name="id">
    ///   The id of the login.
    /// </param>
    /// <param name="user">
    ///   The authenticated <see cref="User"/>.
    /// </param>
    /// <param name="authenticationMethod">
    ///   The authentication method used.
    /// </param>
    /// <param name="ipAddress">
    ///   IP address of the user's computer.
    /// </param>
    /// <param name="createdOn">
    ///   The date and time the authentication ticket was created.
    /// </param>
    public AuthenticationTicket(String id, User user, String authenticationMethod, String ipAddress, DateTime createdOn)
      : this(id, user, authenticationMethod, ipAddress, createdOn, createdOn)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationTicket"/>
    /// class.
    /// </summary>
    /// <param name="id">
    ///   The id of the login.
    /// </param>
    /// <param name="user">
    ///   The authenticated <see cref="User"/>.
    /// </param>
    /// <param name="authenticationMethod">
    ///   The authentication method used.
    /// </param>
    /// <param name="ipAddress">
    ///   IP address of the user's computer.
    /// </param>
    /// <param name="createdOn">
    ///   The date and time the authentication ticket was created.
    /// </param>
    /// <param name="renewedOn">
    ///   The date and time the authentication ticket was last renewed.
    /// </param>
    public AuthenticationTicket(String id, User user, String authenticationMethod, String ipAddress, DateTime createdOn, DateTime renewedOn)
    {
      _Id = id;
      _User = user;
      _AuthenticationMethod = authenticationMethod;
      _IPAddress = ipAddress;
      _CreatedOn = createdOn;
      // A ticket built without renewedOn starts as renewed at its creation time.
      _RenewedOn = renewedOn;
    }
    #endregion

    #region Private instance fields

    /// <summary>
    /// Id of the authentication ticket.
    /// </summary>
    private String _Id;

    /// <summary>
    /// Authenticated user.
    /// </summary>
    private User _User;

    /// <summary>
    /// Authentication method.
    /// </summary>
    private String _AuthenticationMethod;

    /// <summary>
    /// IP address of the user's computer.
    /// </summary>
    private String _IPAddress;

    /// <summary>
    /// Date and time the authentication ticket was created.
    /// </summary>
    private DateTime _CreatedOn;

    /// <summary>
    /// Date and time the authentication ticket was last renewed.
    /// </summary>
    private DateTime _RenewedOn;

    /// <summary>
    /// Object lock.
    /// </summary>
    private Object _Lock = new Object();

    #endregion

    #region Public instance properties

    /// <summary>
    /// Gets the authentication method used.
    /// </summary>
    /// <seealso cref="AccessControl2.Login"/>
    public String AuthenticationMethod
    {
      get
      {
        return _AuthenticationMethod;
      }
    }

    /// <summary>
    /// Gets the date and time the authentication ticket was created.
    /// </summary>
    public DateTime CreatedOn
    {
      get
      {
        return _CreatedOn;
      }
    }

    /// <summary>
    /// Generates a random <see cref="AuthenticationTicket"/> id.
    /// </summary>
    /// <returns>
    ///   A string containing the newly generated id.
    /// </returns>
    /// <remarks>
    ///   This method is called automatically whenever an instance of
    ///   <see cref="AuthenticationTicket"/> is instantiated without an id
    ///   specified.
    /// </remarks>
    public static String CreateId()
    {
      RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
      // 18 bytes is a multiple of 3, so the Base64 id is always exactly 24 characters with no
      // padding. It may contain '+' and '/', and it serves as both the cookie value and the cache
      // key.
      Byte[] bytes = new Byte[18];
      random.GetBytes(bytes);
      return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Gets the identifier of the authentication ticket.
    /// </summary>
    public String Id
    {
      get
      {
        return _Id;
      }
    }

    /// <summary>
    /// Gets the IP address of the user's computer.
    /// </summary>
    public String IPAddress
    {
      get
      {
        return _IPAddress;
      }
    }

    /// <summary>
    /// Renews the authentication ticket by extending its expiration time.
    /// </summary>
    public void Renew()
    {
      lock (_Lock) _RenewedOn = DateTime.Now;
    }

    /// <summary>
    /// Gets the date and time the authentication ticket was last renewed.
    /// </summary>
    public DateTime RenewedOn
    {
      get
      {
        // The lock keeps a read from seeing a half-written DateTime while Renew runs on another
        // request.
        lock (_Lock) return _RenewedOn;
      }
    }

    /// <summary>
    /// Gets the <see cref="User"/> object.
    /// </summary>
    /// <seealso cref="User"/>
    public User User
    {
      get
      {
        return _User;
      }
    }

    #endregion

  }
}
