using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;
using Gurock.SmartInspect;
using IOPath = System.IO.Path;

namespace Dralenex.System
{
  /// <summary>
  /// Provides capabilities for access control.
  /// </summary>
  [Dynamic("AccessControl")]
  public class AccessControl2 : IAccessControl
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="AccessControl2"/>.
    /// </summary>
    public AccessControl2()
    {
    }

    #endregion

    #region Private static members

    /// <summary>
    /// Cached authentication tickets by id.
    /// </summary>
    private static Dictionary<String, AuthenticationTicket> __AuthenticationTickets;

    /// <summary>
    /// Authentication lock times by scope.
    /// </summary>
    private static Dictionary<String, DateTime> __AuthenticationLocks;

    /// <summary>
    /// The anonymous user.
    /// </summary>
    private static User __AnonymousUser;

    /// <summary>
    /// Object for locking <see cref="__AuthenticationTickets"/>.
    /// </summary>
    private static Object __AuthenticationTicketsLock = new Object();

    /// <summary>
    /// Object for locking <see cref="__AuthenticationLocks"/>.
    /// </summary>
    private static Object __AuthenticationLocksLock = new Object();
    #endregion

    #region Public instance properties

    /// <summary>
    /// Gets the number of hours an authentication ticket can remain inactive
    /// before it expires.
    /// </summary>
    public virtual Int32 ActivityTimeout
    {
      get
      {
        return 24;
      }
    }

    /// <summary>
    /// Gets a value indicating whether authentication tickets are enabled.
    /// </summary>
    public virtual Boolean AuthenticationTicketsEnabled
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Authenticates the current user.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <param name="user">
    ///   Receives the authenticated <see cref="User"/>.
    /// </param>
    /// <remarks>
    /// <para>
    ///   <see cref="Authenticate"/> determines if the current user is logged
    ///   in from a previous request, or determines how they are not logged in.
    /// </para>
    /// <para>
    ///   As a first attempt, <see cref="Authenticate"/> looks at the request
    ///   cookies and the <i>Dralenex/AuthenticationTicketId</i> cookie to
    ///   determine if the user is logged in from a previous request. If the
    ///   cookie is valid and the user is still active, the <paramref name="user"/>
    ///   parameter is initialized to the authenticated user, the authentication
    ///   ticket is renewed, and processing stops.
    /// </para>
    /// <para>
    ///   If the previous attempt did not succeed, <see cref="Authenticate"/>
    ///   looks at the AuthenticationMethods configuration setting to determine
    ///   which authentication methods are to be used to authenticate the user.
    ///   The methods are tried in order. If the user is authenticated by the
    ///   attempted method, the <paramref name="user"/> parameter is initialized
    ///   to the authenticated user and processing stops.
    /// </para>
    /// <para>
    ///   If the AuthenticationMethods configuration setting includes <i>IIS</i>,
    ///   Dralenex attempts to use IIS authentication to determine which user is
    ///   authenticated. For this to work, IIS must have Windows authentication
    ///   enabled and the web page must have Windows authentication enabled.
    /// </para>
    /// <para>
    ///   If the AuthenticationMethods configuration setting includes <i>AspNet</i>,
    ///   Dralenex attempts to use ASP.NET authentication to determine which user
    ///   is authenticated. For this to work, there must be another authentication
    ///   module installed that uses the ASP.NET authentication scheme.
    /// </para>
    /// <para>
    ///   If the AuthenticationMethods configuration setting includes
    ///   <i>localhost</i>, Dralenex checks if the request came from the local
    ///   host. If so, the current user is authenticated to be the user
    ///   "(localhost)" and is given the access attributes listed in the
    ///   <i>Identity</i> configuration setting.
    /// </para>
    /// </remarks>
    public virtual void Authenticate(Configuration configuration, HttpContext context, ref User user)
    {
      // First attempt to load an existing authentication ticket
      String authenticationTicketId = __GetAuthenticationTicketId(configuration, context);
      // An empty cookie value, which is what Logout writes, counts as no ticket.
      if (authenticationTicketId != null)
      {
        AuthenticationTicket authenticationTicket = this.RestoreAuthenticationTicket(configuration, authenticationTicketId);
        if (authenticationTicket != null)
          if (authenticationTicket.RenewedOn >= DateTime.Now.AddHours(this.ActivityTimeout * -1))
          {
            user = authenticationTicket.User;
            this.RenewAuthenticationTicket(configuration, authenticationTicket);
            return;
          }
      }

      // Attempt Windows authentication if enabled
      if (this.AuthenticationMethodEnabled(configuration, "Windows") && context.Items["Identity"] != null)
      {
        user = this.Login(
          configuration,
          context,
          ((WindowsIdentity)context.Items["Identity"]).Name,
          "Windows",
          context.Items["Identity"]);
        return;
      }

      // Attempt IIS authentication if enabled
      if (this.AuthenticationMethodEnabled(configuration, "IIS") && context.Request.LogonUserIdentity != null && context.Request.LogonUserIdentity.IsAuthenticated)
      {
        user = this.Login(
          configuration,
          context,
          context.Request.LogonUserIdentity.Name,
          "IIS",
          context.Request.LogonUserIdentity);
        return;
      }

      // Attempt ASP.NET authentication if enabled
      if (this.AuthenticationMethodEnabled(configuration, "AspNet") && context.User != null && context.User.Identity.IsAuthenticated)
      {
        // The HttpContext itself is passed as user data, so the base InitializeUser adds no access
        // attributes for this method.
        user = this.Login(
          configuration,
          context,
          context.User.Identity.Name,
          "AspNet",
          context);
        return;
      }

      // Attempt certificate authentication if enabled
      if (this.AuthenticationMethodEnabled(configuration, "Certificate") && context.Request.ClientCertificate.IsPresent && context.Request.ClientCertificate.IsValid)
      {
        // As with AspNet, the base InitializeUser adds no attributes for certificate sign-in; only
        // the subject CN becomes the user id.
        user = this.Login(
          configuration,
          context,
          context.Request.ClientCertificate["SubjectCN"],
          "Certificate",
          context);
        return;
      }

      // Attempt localhost authentication if enabled
      if (this.AuthenticationMethodEnabled(configuration, "localhost"))
      {
        // Only these two exact address strings count as local; other spellings of the loopback
        // address do not match. If nothing matches, the user passed in is left unchanged.
        if (context.Request.UserHostAddress == "127.0.0.1" || context.Request.UserHostAddress == "::1")
        {
          // The Identity setting becomes the access attribute list. If the setting is missing,
          // Split yields a single empty-string attribute.
          user = this.Login(configuration, context, "(localhost)", "localhost", (configuration.Settings["Identity"] ?? "").Split(','));
        }
      }
    }

    /// <summary>
    /// Gets the anonymous <see cref="User"/> object.
    /// </summary>
    public User AnonymousUser
    {
      get
      {
        return __AnonymousUser;
      }
    }

    /// <summary>
    /// Indicates if an authentication method is enabled.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="authenticationMethod">
    ///   An authentication method.
    /// </param>
    /// <returns>
    ///   <b>true</b> if <paramref name="authenticationMethod"/> is enabled;
    ///   otherwise <b>false</b>.
    /// </returns>
    public Boolean AuthenticationMethodEnabled(Configuration configuration, String authenticationMethod)
    {
      // Entries are split on commas without trimming, so "IIS, localhost" enables "IIS" and "
      // localhost"; the second never matches "localhost". A missing setting yields one empty entry
      // and enables nothing.
      String[] authenticationMethods = (configuration.Settings["AuthenticationMethods"] ?? "").Split(',');
      return !(Array.FindIndex(authenticationMethods, delegate(String s)
      {
        return s.Equals(authenticationMethod, StringComparison.OrdinalIgnoreCase);
      }) == -1);
    }

    /// <summary>
    /// Stores an authentication ticket in the local cache.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="authenticationTicket">
    ///   The <see cref="AuthenticationTicket"/> to store.
    /// </param>
    public virtual void CacheAuthenticationTicket(Configuration configuration, AuthenticationTicket authenticationTicket)
    {
      // Caching under an existing id replaces the previous ticket.
      lock (__AuthenticationTicketsLock) __AuthenticationTickets[authenticationTicket.Id] = authenticationTicket;
    }

    /// <summary>
    /// Gets the <see cref="User"/> object identified by a user id.
    /// </summary>
    /// <param name="userId">
    ///   The <see cref="User"/> id to lookup.
    /// </param>
    /// <returns>
    ///   A <see cref="User"/> object.
    /// </returns>
    /// <remarks>
    ///   <see cref="GetUser"/> provides a mechanism for looking up any user
    ///   by its user id.
    /// </remarks>
    public virtual User GetUser(String userId)
    {
      return null;
    }

    /// <summary>
    /// Gets the authentication ticket id from the request cookies.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <returns>
    ///   A <see cref="String"/> containing the authentication ticket id.
    /// </returns>
    private static String __GetAuthenticationTicketId(Configuration configuration, HttpContext context)
    {
      HttpCookie cookie = context.Request.Cookies["Dralenex/AuthenticationTicketId"];
      if (cookie != null && !String.IsNullOrEmpty(cookie.Value))
        return cookie.Value;
      return null;
    }

    /// <summary>
    /// Initializes the class during application startup.
    /// </summary>
    [InvokeDuringInitialization]
    static void Initialize()
    {
      // The ticket and lock maps are null until this runs, so every ticket and throttle method
      // depends on initialization having happened first.
      __AuthenticationTickets = new Dictionary<String, AuthenticationTicket>();
      __AuthenticationLocks = new Dictionary<String, DateTime>();
      // The anonymous user has a null id, so id-based matching in IsAuthorized uses a null id for
      // anonymous users.
      __AnonymousUser = new User(null, new String[] { "AllUsers", "UnauthenticatedUsers" });
    }

    /// <summary>
    /// Initializes a <see cref="User"/> object.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="user">
    ///   The <see cref="User"/> object to initialize.
    /// </param>
    /// <param name="authenticationMethod">
    ///   The authentication method used.
    /// </param>
    /// <param name="userData">
    ///   The authentication method-dependent user data.
    /// </param>
    /// <remarks>
    ///   <see cref="InitializeUser"/> is called from within the <see
    ///   cref="Login"/> method to allow the <see cref="User"/> object to be
    ///   initialized with any further properties that might be required,
    ///   minimally the access attributes of the user. <see
    ///   cref="InitializeUser"/> must be overridden if authentication methods
    ///   other than "Windows", "IIS" and "localhost" are used, because the <i>userData</i>
    ///   parameter is dependent on the authentication method.
    /// </remarks>
    public virtual void InitializeUser(Configuration configuration, User user, String authenticationMethod, Object userData)
    {
      if (userData is WindowsIdentity)
      {
        WindowsIdentity identity = (WindowsIdentity)userData;
        foreach (IdentityReference group in identity.Groups)
        {
          // Translate can throw IdentityNotMappedException for a group that cannot be resolved.
          // Only names in the "DOMAIN\name" form are kept as attributes.
          String accessAttribute;
          try
          {
            accessAttribute = group.Translate(typeof(NTAccount)).Value;
          }
          catch (IdentityNotMappedException)
          {
            continue;
          }
          if (accessAttribute.IndexOf('\\') != -1)
            user.AddAccessAttribute(accessAttribute);
        }
      }
      else if (userData is IEnumerable<String>)
      {
        // This branch handles the string array that localhost sign-in passes.
        foreach (String accessAttribute in (IEnumerable<String>)userData)
          user.AddAccessAttribute(accessAttribute);
      }
    }

    /// <summary>
    /// Invalidates an authentication ticket.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="authenticationTicketId">
    ///   The authentication ticket id to invalidate.
    /// </param>
    public virtual void InvalidateAuthenticationTicket(Configuration configuration, String authenticationTicketId)
    {
      lock (__AuthenticationTicketsLock)
      {
        if (__AuthenticationTickets.ContainsKey(authenticationTicketId))
          __AuthenticationTickets.Remove(authenticationTicketId);
      }
    }

    /// <summary>
    /// Indicates if the <see cref="User"/> is allowed to access the HTTP
    /// handler registered for a resource path and name.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="resourcePathAndName">
    ///   The resource path and name to check.
    /// </param>
    /// <param name="user">
    ///   A <see cref="User"/> object.
    /// </param>
    /// <returns>
    /// <para>
    ///   <b>true</b> if the <see cref="User"/> is authorized to access
    ///   <paramref name="resourcePathAndName"/>; otherwise <b>false</b>.
    /// </para>
    /// <para>
    ///   <b>false</b> is also returned if no HTTP handler is registered for
    ///   <paramref name="resourcePathAndName"/>.
    /// </para>
    /// </returns>
    public Boolean IsAuthorized(Configuration configuration, String resourcePathAndName, User user)
    {
      HttpHandler httpHandler = configuration.HttpHandlers[resourcePathAndName];
      // An unregistered resource is always denied.
      if (httpHandler == null) return false;
      return this.IsAuthorized(configuration, httpHandler, user);
    }

    /// <summary>
    /// Indicates if the <see cref="User"/> is allowed to access an HTTP
    /// handler.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="handler">
    ///   An <see cref="HttpHandler"/> object.
    /// </param>
    /// <param name="user">
    ///   A <see cref="User"/> object.
    /// </param>
    /// <returns>
    ///   <b>true</b> if the <see cref="User"/> is authorized to access
    ///   <paramref name="handler"/>; otherwise <b>false</b>.
    /// </returns>
    public Boolean IsAuthorized(Configuration configuration, HttpHandler handler, User user)
    {
      return this.IsAuthorized(configuration, handler.AccessAttributes, user);
    }

    /// <summary>
    /// Indicates if the <see cref="User"/> is allowed to access an
    /// object granted a collection of access attributes.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="accessAttributes">
    ///   A collection of access attributes required to access the object.
    /// </param>
    /// <param name="user">
    ///   A <see cref="User"/> object.
    /// </param>
    /// <returns>
    ///   <b>true</b> if the <see cref="User"/> is authorized to access
    ///   the object; otherwise <b>false</b>.
    /// </returns>
    public virtual Boolean IsAuthorized(Configuration configuration, ImmutableList<String> accessAttributes, User user)
    {
      // A null user is always denied.
      if (user == null) return false;
      // A user's own id may appear in the list, which grants that user access without any
      // attribute. Matching is case-insensitive.
      if (accessAttributes.Find(delegate(String s) { return s.Equals(user.Id, StringComparison.OrdinalIgnoreCase); }) != null) return true;
      foreach (String accessAttribute in user.AccessAttributes)
        if (accessAttributes.Find(delegate(String s) { return s.Equals(accessAttribute, StringComparison.OrdinalIgnoreCase); }) != null) return true;
      return false;
    }

    /// <summary>
    /// Logs in a <see cref="User"/>.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <param name="userId">
    ///   Specifies the <see cref="User"/> id that was authenticated.
    /// </param>
    /// <param name="authenticationMethod">
    ///   Specifies the authentication method used.
    /// </param>
    /// <param name="userData">
    ///   Specifies the authentication method-dependent user data.
    /// </param>
    /// <returns>
    ///   A <see cref="User"/> object.
    /// </returns>
    /// <remarks>
    ///   To be used internally by <see cref="Authenticate"/>.
    /// </remarks>
    public virtual User Login(Configuration configuration, HttpContext context, String userId, String authenticationMethod, Object userData)
    {
      // The previous logging session is restored in the finally block, even if sign-in throws.
      Session previousSession = Log.SetSession(Log.AccessControl);
      Log.EnterMethod("Login");

      User user;

      try
      {
        // Create user
        user = new User(userId, new String[] { "AllUsers", "AuthenticatedUsers" });
        this.InitializeUser(configuration, user, authenticationMethod, userData);

        // If authentication tickets are enabled...
        if (this.AuthenticationTicketsEnabled)
        {
          // Generate authentication ticket with new id
          AuthenticationTicket authenticationTicket = new AuthenticationTicket(user, authenticationMethod, context.Request.UserHostAddress);

          // Store ticket object in cache
          this.CacheAuthenticationTicket(configuration, authenticationTicket);

          // Set ticket id in cookie
          __SetAuthenticationTicketId(configuration, context, authenticationTicket.Id);
        }

        // Reset authentication lock
        lock (__AuthenticationLocksLock)
        {
          // Clears only a throttle entry keyed by the user id; entries keyed by the default
          // "address:port" scope are untouched.
          if (__AuthenticationLocks.ContainsKey(userId))
            __AuthenticationLocks.Remove(userId);
        }

        // Record user id cookie
        context.Response.Cookies.Set(new HttpCookie("Dralenex/UserId", userId));

        Log.User(user.Id + " logged in", user);
      }
      finally
      {
        Log.LeaveMethod("Login");
        Log.SetSession(previousSession);
      }

      return user;
    }

    /// <summary>
    /// Gets a <see cref="UserException"/> that indicates that the login
    /// failed because the user id, password or access code is invalid,
    /// or the account is disabled or expired.
    /// </summary>
    public UserException LoginFailedException
    {
      get
      {
        return new UserException("LoginFailed", "Your user id, password, or access code is not valid, or your account is disabled or expired.");
      }
    }

    /// <summary>
    /// Logs out the current <see cref="User"/>.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <remarks>
    /// <para>
    /// <see cref="Logout"/> invalidates the current authentication ticket
    /// and clears the authentication cookies.
    /// </para>
    /// </remarks>
    public virtual void Logout(Configuration configuration, HttpContext context)
    {
      // Invalidate authentication ticket
      String authenticationTicketId = __GetAuthenticationTicketId(configuration, context);
      if (authenticationTicketId != null)
        this.InvalidateAuthenticationTicket(configuration, authenticationTicketId);

      // Clear cookies
      __SetAuthenticationTicketId(configuration, context, "");
      context.Response.Cookies.Set(new HttpCookie("Dralenex/UserId", ""));
    }

    /// <summary>
    /// Gets a <see cref="UserException"/> that indicates that the user's
    /// password is expiring soon.
    /// </summary>
    public UserException PasswordExpiringException
    {
      get
      {
        return new UserException("PasswordExpiring", "Your password is about to expire. Please choose a new password.");
      }
    }

    /// <summary>
    /// Renews an <see cref="AuthenticationTicket"/>.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="authenticationTicket">
    ///   The <see cref="AuthenticationTicket"/> to renew.
    /// </param>
    /// <remarks>
    ///   For most systems this can probably be written as follows:
    ///   <r>authenticationTicket.Renew();</r>
    /// </remarks>
    public virtual void RenewAuthenticationTicket(Configuration configuration, AuthenticationTicket authenticationTicket)
    {
      authenticationTicket.Renew();
    }

    /// <summary>
    /// Attempts to restore an authentication ticket.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="authenticationTicketId">
    ///   The id of the authentication ticket to restore.
    /// </param>
    /// <returns>
    ///   An <see cref="AuthenticationTicket"/> object.
    /// </returns>
    public virtual AuthenticationTicket RestoreAuthenticationTicket(Configuration configuration, String authenticationTicketId)
    {
      lock (__AuthenticationTicketsLock)
      {
        if (__AuthenticationTickets.ContainsKey(authenticationTicketId))
          return __AuthenticationTickets[authenticationTicketId];
      }
      return null;
    }

    /// <summary>
    /// Sets the authentication ticket id in a cookie.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <param name="authenticationTicketId">
    ///   The id to set in the cookie.
    /// </param>
    private static void __SetAuthenticationTicketId(Configuration configuration, HttpContext context, String authenticationTicketId)
    {
      HttpCookie cookie = new HttpCookie("Dralenex/AuthenticationTicketId", authenticationTicketId);
      // The query string takes precedence over the form; if neither has the field, the value is
      // "N".
      String loginRemember = context.Request.QueryString["__LoginRemember"] ?? context.Request.Form["__LoginRemember"] ?? "N";
      // Only a non-empty id with "Y" gets a persistent cookie, valid for one year; otherwise it
      // lasts for the browser session.
      if (!String.IsNullOrEmpty(authenticationTicketId) && loginRemember.Equals("Y", StringComparison.OrdinalIgnoreCase))
        cookie.Expires = DateTime.Now.AddYears(1);
      context.Response.Cookies.Set(cookie);
    }

    /// <summary>
    /// Gets a <see cref="UserException"/> that indicates that the user's
    /// password is temporary and will expire shortly.
    /// </summary>
    public UserException TemporaryPasswordException
    {
      get
      {
        return new UserException("TemporaryPassword", "Your password is temporary and will expire shortly. Please choose a permanent password.");
      }
    }

    /// <summary>
    /// Attempt to throttle authentication attempts to thwart brute-force
    /// attacks.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <param name="scope">
    ///   The scope of the authentication attempt. If null, scope is set to
    ///   the IP address and port of the request.
    /// </param>
    /// <remarks>
    /// <para>
    ///   <see cref="UserException"/> is thrown if the <i>scope</i> is
    ///   temporarily locked.
    /// </para>
    /// <para>
    ///   A new scope, or one whose lock time is at least 15 minutes in the
    ///   past, starts with a lock time 15 minutes in the past. Each attempt
    ///   within the same scope adds 3 minutes to the lock time, as long as it
    ///   is no more than 30 minutes ahead. The scope is locked while its lock
    ///   time is not in the past.
    /// </para>
    /// </remarks>
    public virtual void ThrottleAuthenticationAttempts(Configuration configuration, HttpContext context, String scope)
    {
      // The default scope includes the remote port, so it is tied to a single connection's address
      // and port.
      if (scope == null)
        scope = context.Request.UserHostAddress + ":" + context.Request.ServerVariables["REMOTE_PORT"];
      lock (__AuthenticationLocksLock)
      {
        // Reset the scope if it is new or the last lock was over 15 minutes ago
        if (!__AuthenticationLocks.ContainsKey(scope) || DateTime.Now.Subtract(__AuthenticationLocks[scope]).TotalMinutes >= 15)
          __AuthenticationLocks[scope] = DateTime.Now.AddMinutes(-15);

        // Incrementally add lock time, up to 30 minutes
        if (__AuthenticationLocks[scope].Subtract(DateTime.Now).TotalMinutes <= 30)
          __AuthenticationLocks[scope] = __AuthenticationLocks[scope].AddMinutes(3);

        // Throw exception if the scope is locked
        if (__AuthenticationLocks[scope] >= DateTime.Now)
          throw new UserException("LoginFailed", "Your account is temporarily locked. It will be unlocked in approximately " + __AuthenticationLocks[scope].Subtract(DateTime.Now).Minutes + " minutes.");
      }
    }

    /// <summary>
    /// Indicates that the current <see cref="User"/> is unauthorized, and
    /// returns the appropriate <see cref="Exception"/>.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="context">
    ///   The current <see cref="HttpContext"/>.
    /// </param>
    /// <param name="user">
    ///   A <see cref="User"/> object.
    /// </param>
    /// <returns>
    ///   An <see cref="Exception"/>.
    /// </returns>
    public virtual Exception UnauthorizedException(Configuration configuration, HttpContext context, User user)
    {
      // Anonymous users get "Unauthorized", which invites sign-in; signed-in users get
      // "Forbidden".
      if (user.AccessAttributes.Find(delegate(String s) { return s.Equals("UnauthenticatedUsers", StringComparison.OrdinalIgnoreCase); }) != null)
        return new UserException("Unauthorized", "You are not authorized to access this page.");
      else
        return new UserException("Forbidden", "You are not authorized to access this page.");
    }

    /// <summary>
    /// Gets a value indicating if a resource path and name is valid and should
    /// be used for authorization.
    /// </summary>
    /// <param name="configuration">
    ///   A <see cref="Configuration"/> object.
    /// </param>
    /// <param name="resourcePathAndName">
    ///   The resource path and name to validate.
    /// </param>
    /// <returns>
    ///   <b>true</b> if <paramref name="resourcePathAndName"/> is valid; otherwise
    ///   <b>false</b>.
    /// </returns>
    /// <remarks>
    /// <para>
    ///   This implementation will return false if the filename is only an
    ///   extension, because this is often the result of browsers requesting
    ///   the favicon.
    /// </para>
    /// </remarks>
    public virtual Boolean ValidateResourcePathAndName(Configuration configuration, String resourcePathAndName)
    {
      // GetExtension returns "" or "." when there is no usable extension, so "/page" and "/page."
      // are rejected while "favicon.ico" passes.
      if (IOPath.GetExtension(resourcePathAndName).Length <= 1)
        return false;
      else
        return true;
    }

    #endregion
  }
}
