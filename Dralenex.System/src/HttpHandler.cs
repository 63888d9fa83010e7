/*
 * Routes an incoming ASP.NET request to a registered handler, builds that handler's response
 * object and sends its output to the client. ProcessRequest is the entry point: it screens the
 * verb, SSL and path, splits an optional ";method" suffix, looks the handler up in the
 * configuration, authenticates and authorizes the user, then calls CreateResponse and either
 * ProcessRequest or a reflected, attribute-marked method. Failures become redirects,
 * user-exception pages, e-mail alerts or a 500 status, and an HttpRedirectException that carries a
 * handler or method name restarts the loop with that target. Each handler is filled in once
 * through its nested Initializer, whose ResponseType setter caches the response type's IRequires*
 * interfaces and callable methods, and whose Url setter picks exact, prefix or regex matching for
 * Matches. The resulting writer is then sent with cache headers, optional gzip or deflate, or as a
 * transmitted file.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.SessionState;
using Gurock.SmartInspect;

#endregion

namespace Dralenex.System {
  /// <summary>
  /// Describes one routable resource: the URL pattern it answers, the IHttpResponse type that
  /// serves it, and its access, caching and logging flags. Its fields are written only through
  /// Initializer; after that they are only read.
  /// </summary>
  public class HttpHandler : ImmutableObjectWithInitializer {
    
    /// <summary>
    /// Default response method name, used when the URL has no ";method" suffix; it is called
    /// directly on IHttpResponse rather than through the reflected method table.
    /// </summary>
    public const string ProcessRequestMethodName = "ProcessRequest";
    
    /// <summary>
    /// Shared error handlers, assigned by __Initialize; until that runs, the matching static
    /// properties return null.
    /// </summary>
    private static HttpHandler __Forbidden;
    private static HttpHandler __NotFound;
    private static HttpHandler __Unauthorized;
    
    private string _ID;
    private string _Url;
    private Type _ResponseType;
    private ImmutableList <string> _AccessAttributes;
    private string _Description;
    private bool _Cacheable;
    private bool _LogEnabled;
    /// <summary>
    /// At most one of _UrlRegex and _UrlPrefix is used by Matches, with the prefix checked first;
    /// the Url setter decides which one applies.
    /// </summary>
    private Regex _UrlRegex;
    private string _UrlPrefix;
    /// <summary>
    /// Bit set of the IRequires* interfaces the response type implements, computed by the
    /// ResponseType setter so CreateResponse can cast without reflection on each request.
    /// </summary>
    private Requires _Requires;
    /// <summary>
    /// Public instance methods of the response type marked with HttpMethodAttribute, keyed by name
    /// without regard to case; these are the only methods a ";method" URL suffix can reach.
    /// </summary>
    private Dictionary <string, MethodInfo> _ResponseMethods;
    
    /// <summary>
    /// Guards _ServerCachingDisabled so that DisableServerCaching and ServerCacheable can be called
    /// from concurrent requests.
    /// </summary>
    private object _Lock = new object ();
    private bool _ServerCachingDisabled;
    
    /// <summary>
    /// One bit per IRequires* interface, so several can be combined in _Requires and tested with a
    /// bitwise AND.
    /// </summary>
    [Flags]
    private enum Requires {
      None = 0,
      Browser = 1,
      Files = 2,
      Form = 4,
      HttpContext = 8,
      HttpHandler = 16,
      QueryString = 32,
      Request = 64,
      ResourcePathAndName = 128,
      User = 256,
      UserException = 512
    }
    
    public HttpHandler () {
    }
    
    /// <summary>
    /// Hands the caller an initializer so it can set properties one by one after construction.
    /// </summary>
    public HttpHandler (out Initializer initializer) {
      initializer = (Initializer) CreateInitializer ();
    }
    
    public HttpHandler (string id, string url, Type responseType) : this (id, url, responseType, null, null) {
    }
    
    public HttpHandler (string id, string url, Type responseType, string access) : this (id, url, responseType, access, null) {
    }
    
    /// <summary>
    /// Builds a fully set handler through a local initializer; the ResponseType assignment
    /// validates the type and fills _Requires and _ResponseMethods, and a null access string
    /// becomes an empty attribute list.
    /// </summary>
    public HttpHandler (string id, string url, Type responseType, string access, string description) {
      var initializer = (Initializer) CreateInitializer ();
      initializer.ID = id;
      initializer.Url = url;
      initializer.ResponseType = responseType;
      initializer.AccessAttributes = (ImmutableList <string>) ParseAccess (access);
      initializer.Description = description;
    }
    
    public ImmutableList <string> AccessAttributes {
      get {
        return _AccessAttributes;
      }
    }
    
    /// <summary>
    /// E-mails an HTML summary of the failing request (path, verb, client address, user agent,
    /// query and form pairs, full URL) and does nothing when NotifyFromAddress is not configured.
    /// Every value is HTML-encoded before it is inserted.
    /// </summary>
    private static void __Alert (Configuration configuration, HttpContext context, string subject) {
      
      if (configuration.Settings ["NotifyFromAddress"] == null)
        return;
      
      StringBuilder body = new StringBuilder ();
      
      body.Append ("<html>");
      body.Append ("\n  <body style=\"font-family: monospace\">");
      body.Append ("\n    <table width=\"1200\">");
      body.Append ("\n    <tr><td width=\"15%\">Path and Name<td width=\"85%\">" + HttpUtility.HtmlEncode (Root.GetRelativePath (context.Request.Url.AbsolutePath)));
      body.Append ("\n    <tr><td>Request Type<td>" + HttpUtility.HtmlEncode (context.Request.RequestType));
      body.Append ("\n    <tr><td>User Address<td>" + HttpUtility.HtmlEncode (context.Request.UserHostAddress));
      body.Append ("\n    <tr><td>User Agent<td>" + HttpUtility.HtmlEncode (context.Request.UserAgent));
      if (context.Request.QueryString.Count > 0) {
        body.Append ("\n    <tr><td>Query String<td>");
        foreach (string key in context.Request.QueryString.AllKeys)
          body.Append ("\n    <tr><td>&nbsp;&nbsp;" + HttpUtility.HtmlEncode (key) + "<td>" + HttpUtility.HtmlEncode (context.Request.QueryString [key]));
      }
      if (context.Request.Form.Count > 0) {
        body.Append ("\n    <tr><td>Form<td>");
        foreach (string key in context.Request.Form.AllKeys)
          body.Append ("\n    <tr><td>&nbsp;&nbsp;" + HttpUtility.HtmlEncode (key) + "<td>" + HttpUtility.HtmlEncode (context.Request.Form [key]));
      }
      body.Append ("\n  </table>");
      body.Append ("\n  <br>");
      body.Append ("\n  <a href=\"" + HttpUtility.HtmlAttributeEncode (context.Request.Url.ToString ()) + "\">" + HttpUtility.HtmlEncode (context.Request.Url.ToString ()) + "</a>");
      body.Append ("\n</body>");
      body.Append ("</html>");
      
      // Recipient list is NotifyFromAddress plus the comma-separated NotifyCopyAddresses; one
      // separate message is built and sent per trimmed address.
      string to = configuration.Settings ["NotifyFromAddress"];
      
      if (configuration.Settings ["NotifyCopyAddresses"] != null)
        to += "," + configuration.Settings ["NotifyCopyAddresses"];
      
      foreach (string toAddress in to.Split (',')) {
        
        MailMessage message = new MailMessage ();
        
        message.From = new MailAddress (configuration.Settings ["NotifyFromAddress"]);
        message.Subject = subject;
        message.Body = body.ToString ();
        message.IsBodyHtml = true;
        message.To.Add (toAddress.Trim ());
        
        // Falls back to a fixed host name when NotifyServerHostName is unset.
        SmtpClient smtpClient = new SmtpClient (configuration.Settings ["NotifyServerHostName"] ?? "mail.example");

        // NotifyServerPassword is not the password itself but a key into configuration.Passwords,
        // whose entry is decrypted here; it is read only when a user name is configured.
        if (configuration.Settings ["NotifyServerUserName"] != null)
          smtpClient.Credentials = new NetworkCredential (configuration.Settings ["NotifyServerUserName"], configuration.Passwords [configuration.Settings ["NotifyServerPassword"]].Decrypt ());
        
        if (configuration.Settings ["NotifyServerPort"] != null)
          smtpClient.Port = Convert.ToInt32 (configuration.Settings ["NotifyServerPort"]);
        
        // When a pickup path is set, the message is written as a file into that folder instead of
        // being sent over the network.
        if (configuration.Settings ["NotifyPickupPath"] != null) {
          smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
          smtpClient.PickupDirectoryLocation = configuration.Settings ["NotifyPickupPath"];
        }
        
        smtpClient.Send (message);
      }
    }
    
    public bool Cacheable {
      get {
        return _Cacheable;
      }
    }
    
    protected override ImmutableObjectInitializer _CreateInitializer (bool initialized) {
      return new Initializer (this, initialized);
    }
    
    /// <summary>
    /// Creates a fresh response instance for each call through its parameterless constructor, then
    /// injects only the inputs whose IRequires* interface the type implements, as recorded in
    /// _Requires. The casts therefore cannot fail for a type accepted by the ResponseType setter.
    /// </summary>
    public IHttpResponse CreateResponse (Configuration configuration, HttpContext context, string resourcePathAndName, User user) {
      IHttpResponse response = (IHttpResponse) Activator.CreateInstance (_ResponseType);
      response.Configuration = configuration;
      response.HttpContext = context;
      if ((_Requires & Requires.Browser) != 0)
        ((IRequiresBrowser) response).Browser = context.Request.Browser;
      if ((_Requires & Requires.Files) != 0)
        ((IRequiresFiles) response).Files = context.Request.Files;
      if ((_Requires & Requires.Form) != 0)
        ((IRequiresForm) response).Form = context.Request.Form;
      if ((_Requires & Requires.HttpHandler) != 0)
        ((IRequiresHttpHandler) response).HttpHandler = this;
      if ((_Requires & Requires.QueryString) != 0)
        ((IRequiresQueryString) response).QueryString = context.Request.QueryString;
      if ((_Requires & Requires.Request) != 0)
        ((IRequiresRequest) response).Request = context.Request;
      if ((_Requires & Requires.ResourcePathAndName) != 0)
        ((IRequiresResourcePathAndName) response).ResourcePathAndName = resourcePathAndName;
      if ((_Requires & Requires.User) != 0)
        ((IRequiresUser) response).User = user;
      if ((_Requires & Requires.UserException) != 0)
        ((IRequiresUserException) response).UserException = UserException.Restore (context.Request.QueryString, context.Request.Form);
      return response;
    }
    
    /// <summary>
    /// Same injection as the overload above, but the query string and form come from the caller
    /// instead of the current request, and they are also what UserException.Restore reads.
    /// </summary>
    public IHttpResponse CreateResponse (Configuration configuration, HttpContext context, string resourcePathAndName, NameValueCollection queryString, NameValueCollection form, User user) {
      IHttpResponse response = (IHttpResponse) Activator.CreateInstance (_ResponseType);
      response.Configuration = configuration;
      response.HttpContext = context;
      if ((_Requires & Requires.Browser) != 0)
        ((IRequiresBrowser) response).Browser = context.Request.Browser;
      if ((_Requires & Requires.Form) != 0)
        ((IRequiresForm) response).Form = form;
      if ((_Requires & Requires.HttpHandler) != 0)
        ((IRequiresHttpHandler) response).HttpHandler = this;
      if ((_Requires & Requires.QueryString) != 0)
        ((IRequiresQueryString) response).QueryString = queryString;
      if ((_Requires & Requires.Request) != 0)
        ((IRequiresRequest) response).Request = context.Request;
      if ((_Requires & Requires.ResourcePathAndName) != 0)
        ((IRequiresResourcePathAndName) response).ResourcePathAndName = resourcePathAndName;
      if ((_Requires & Requires.User) != 0)
        ((IRequiresUser) response).User = user;
      if ((_Requires & Requires.UserException) != 0)
        ((IRequiresUserException) response).UserException = UserException.Restore (queryString, form);
      return response;
    }
    
    public string Description {
      get {
        return _Description;
      }
    }
    
    /// <summary>
    /// Once set, the flag stays set for the life of this handler; ServerCacheable then reports
    /// false even when Cacheable is true.
    /// </summary>
    public void DisableServerCaching () {
      lock (_Lock)
        _ServerCachingDisabled = true;
    }
    
    public static HttpHandler Forbidden {
      get {
        return __Forbidden;
      }
    }
    
    /// <summary>
    /// Creates the 403, 404 and 401 handlers, each open to the "AllUsers" access attribute and
    /// bound to "/".
    /// </summary>
    [InvokeDuringInitialization]
    private static void __Initialize () {
      __Forbidden = new HttpHandler ("ERR403", "/", typeof (HttpForbiddenError), "AllUsers");
      __NotFound = new HttpHandler ("ERR404", "/", typeof (HttpNotFoundError), "AllUsers");
      __Unauthorized = new HttpHandler ("ERR401", "/", typeof (HttpUnauthorizedError), "AllUsers");
    }
    
    /// <summary>
    /// Returns null rather than throwing for unknown names; the lookup ignores case, so "export"
    /// and "Export" find the same method.
    /// </summary>
    internal MethodBase GetResponseMethod (string methodName) {
      if (_ResponseMethods.ContainsKey (methodName))
        return _ResponseMethods [methodName];
      return null;
    }
    
    internal bool HasResponseMethod (string methodName) {
      return _ResponseMethods.ContainsKey (methodName);
    }
    
    public string ID {
      get {
        return _ID;
      }
    }
    
    public bool LogEnabled {
      get {
        return _LogEnabled;
      }
    }
    
    /// <summary>
    /// Tests a handler ID or a relative URL. An exact, case-sensitive ID match wins first. For
    /// non-".sys" paths the prefix, then the regex, then a case-insensitive exact URL comparison is
    /// used. For ".sys" paths the URL or the file name without extension is compared, so
    /// "ERR404.sys" matches the handler whose ID is ERR404.
    /// </summary>
    public bool Matches (string idOrUrl) {
      if (_ID == idOrUrl)
        return true;
      if (string.Compare (Path.GetExtension (idOrUrl), ".sys", StringComparison.OrdinalIgnoreCase) != 0) {
        if (_UrlPrefix != null)
          return idOrUrl.StartsWith (_UrlPrefix, StringComparison.OrdinalIgnoreCase);
        if (_UrlRegex != null) {
          // The match must start at 0 and cover the whole input, which anchors the pattern at both
          // ends: with Url "/items/\d+", "/items/12" matches, but "/items/12x" gives a match of
          // length 9 against length 10 and fails.
          Match match = _UrlRegex.Match (idOrUrl);
          return match.Success && match.Index == 0 && match.Length == idOrUrl.Length;
        }
        return idOrUrl.Equals (_Url, StringComparison.OrdinalIgnoreCase);
      }
      return idOrUrl.Equals (_Url, StringComparison.OrdinalIgnoreCase) || _ID.Equals (Path.GetFileNameWithoutExtension (idOrUrl), StringComparison.OrdinalIgnoreCase);
    }
    
    public static HttpHandler NotFound {
      get {
        return __NotFound;
      }
    }
    
    /// <summary>
    /// Splits a comma-separated list and trims each entry: " Admin, Staff " gives ["Admin",
    /// "Staff"]. Null gives an empty array, but an empty string gives one empty entry, because
    /// Split returns a single element.
    /// </summary>
    public static string [] ParseAccess (string access) {
      string [] accessAttributes;
      if (access != null) {
        accessAttributes = access.Split (new char [] {','});
        for (int i = 0 ; i < accessAttributes.Length ; i++)
          accessAttributes [i] = accessAttributes [i].Trim ();
      }
      else
        accessAttributes = new string [0];
      return accessAttributes;
    }
    
    /// <summary>
    /// Serves one request from start to finish. The early returns set only a status code or a
    /// redirect. The outer finally still flushes the response and closes any file held by the
    /// writer.
    /// </summary>
    public static void ProcessRequest (Configuration configuration, HttpContext context) {
      
      HttpWriter writer = null;
      
      try {
        
        string responseMethodName;
        
        // Only GET, POST and HEAD are served; any other verb gets 405 with no body.
        string requestType = context.Request.RequestType.ToUpperInvariant ();
        
        switch (requestType) {
          case "GET":
          case "POST":
          case "HEAD":
            break;
          default:
            context.Response.StatusCode = 405;
            return;
        }
        
        // With SslRequired set to "Y", plain-HTTP GET and HEAD requests are redirected to the same
        // host and path over https; other verbs are refused with 403.
        if (configuration.Settings ["SslRequired"] == "Y" && !context.Request.IsSecureConnection) {
          if (requestType == "GET" || requestType == "HEAD")
            context.Response.Redirect ("https://" + context.Request.Url.Host + context.Request.Url.PathAndQuery, false);
          else
            context.Response.StatusCode = 403;
          return;
        }
        
        string url = Root.GetRelativePath (context.Request.Path);
        
        // Any URL containing a space is redirected to the underscore form, with the query kept:
        // "my page" becomes "my_page".
        if (url.IndexOf (' ') != -1) {
          context.Response.Redirect (Root.AppendPath (url.Replace (' ', '_')) + context.Request.Url.Query, false);
          return;
        }
        
        if (url == "" && configuration.Settings ["DefaultPage"] != null) {
          context.Response.StatusCode = 302;
          context.Response.RedirectLocation = Root.AppendPath (configuration.Settings ["DefaultPage"]);
          return;
        }
        
        // Text after the last ';' selects the response method: "Reports/Sales;Export" gives method
        // "Export" and URL "Reports/Sales". Without a ';' the default ProcessRequest method is
        // used.
        if (url.LastIndexOf (';') != -1) {
          responseMethodName = url.Substring (url.LastIndexOf (';') + 1);
          url = url.Substring (0, url.Length - responseMethodName.Length - 1);
        }
        else
          responseMethodName = ProcessRequestMethodName;
        
        // The path is checked by access control before any handler lookup, so a rejected path gets
        // 403 even if no handler exists for it.
        if (!configuration.AccessControl.ValidateResourcePathAndName (configuration, url)) {
          context.Response.StatusCode = 403;
          return;
        }
        
        HttpHandler handler = configuration.HttpHandlers [url];
        
        if (handler == null) {
          context.Response.StatusCode = 404;
          return;
        }
        
        HttpCookie refererCookie = context.Request.Cookies ["Dralenex/Referer"];
        
        // When the referer cookie's decoded value equals the current URL, the request sets
        // HttpRequestStatic.RefreshCache to true.
        if (refererCookie != null && !string.IsNullOrEmpty (refererCookie.Value) && context.Request.Url.ToString () == HttpUtility.UrlDecode (refererCookie.Value))
          HttpRequestStatic.RefreshCache = true;
        
        User user = null;
        
        try {
          
          // Loops so that an HttpRedirectException carrying a handler or method name can re-run
          // authentication and processing against the new target; the break after a normal finish
          // ends it.
          while (true) {
            
            try {
              
              try {
                
                // The user is reset to anonymous on every pass before Authenticate may replace it
                // through the ref argument, so a retried pass does not keep the previous user.
                user = configuration.AccessControl.AnonymousUser;
                configuration.AccessControl.Authenticate (configuration, context, ref user);
                
                if (!configuration.AccessControl.IsAuthorized (configuration, handler, user))
                  throw configuration.AccessControl.UnauthorizedException (configuration, context, user);
                
                // A log session starts only if logging is enabled in settings, the user passes
                // LogAccessAttributes, and the handler has LogEnabled set.
                if (string.Equals (configuration.Settings ["LogEnabled"], "Y", StringComparison.OrdinalIgnoreCase) && configuration.AccessControl.IsAuthorized (configuration, configuration.LogAccessAttributes, user) && handler.LogEnabled)
                  Log.StartSession (configuration.Settings ["LogConnections"], user.Id, handler.ID, string.Equals (configuration.Settings ["LogTimerResolution"], "High", StringComparison.OrdinalIgnoreCase) ? ClockResolution.High : ClockResolution.Standard);
                
                Log.EnterMethod (Root.GetRelativePath (context.Request.Path) + context.Request.Url.Query);
                Log.HttpRequest ("Processing request", context.Request);
                
                DataGovernor.Initialize (configuration, user);
                
                try {
                  
                  IHttpResponse response = handler.CreateResponse (configuration, context, url, user);
                  
                  if (responseMethodName == ProcessRequestMethodName)
                    writer = response.ProcessRequest ();
                  else {
                    
                    // Unknown method names are turned into a redirect to the NotFound handler. The
                    // method name is first reset to ProcessRequest so that the retried pass calls
                    // the error handler's default method.
                    if (handler.HasResponseMethod (responseMethodName)) {
                      try {
                        writer = (HttpWriter) handler.GetResponseMethod (responseMethodName).Invoke (response, null);
                      }
                      catch (Exception exception) {
                        // Reflection wraps the method's own exception in
                        // TargetInvocationException; unwrapping it lets the catch clauses below
                        // see the real UserException or HttpRedirectException.
                        while (exception is TargetInvocationException)
                          exception = exception.InnerException;
                        throw exception;
                      }
                    }
                    else {
                      responseMethodName = ProcessRequestMethodName;
                      throw new HttpRedirectException (NotFound);
                    }
                    
                  }
                  
                }
                catch (Exception exception) {
                  
                  // Every failure is logged here. Only unexpected ones (not UserException or
                  // HttpRedirectException) trigger an alert, and only when AlertEnabled is "Y".
                  Log.Exception (exception);
                  
                  // catch and alert all exceptions except UserError-s and HttpRedirectException-s
                  
                  if (!(exception is UserException) && !(exception is HttpRedirectException) && configuration.Settings ["AlertEnabled"] != null && configuration.Settings ["AlertEnabled"].Equals ("Y", StringComparison.OrdinalIgnoreCase)) {
                    
                    // alert as long as the IP address is not in the disabled list
                    
                    if (configuration.Settings ["AlertDisabledIPAddresses"] == null || Array.IndexOf (configuration.Settings ["AlertDisabledIPAddresses"].Split (new char [] {','}), context.Request.UserHostAddress) == -1) {
                      
                      // After alerting, the error is replaced by a generic UserException. The
                      // catch below then routes it to the configured user-exception page instead
                      // of letting it become a 500.
                      __Alert (configuration, context, exception is DralenexException ? "Dralenex Exception" : "Internal Server Error");
                      
                      throw new UserException ("Exception", "");
                      
                    }
                    else
                      throw;
                  }
                  else
                    throw;
                  
                }
                finally {
                  
                  // Runs on both success and failure so that DataGovernor state and the log
                  // nesting opened above are undone before any retry or redirect.
                  DataGovernor.Reset ();
                  Log.LeaveMethod (Root.GetRelativePath (context.Request.Path));
                  
                }
                
              }
              catch (UserException userException) {
                
                // A request sending X-User-Exception-Handler: disable gets the UserException
                // rethrown unchanged; the outer catch then passes it on to the caller.
                if (string.IsNullOrEmpty (context.Request.Headers ["X-User-Exception-Handler"]) || !string.Equals (context.Request.Headers ["X-User-Exception-Handler"], "disable", StringComparison.OrdinalIgnoreCase)) {
                  
                  string userExceptionHandler = null;
                  
                  if (userExceptionHandler == null) {
                    
                    // if configured with exception-type-specific handler, use it
                    
                    userExceptionHandler = configuration.UserExceptionHandlers [userException.Type];
                    
                    // if configured with generic handler, use it
                    
                    if (userExceptionHandler == null)
                      userExceptionHandler = configuration.UserExceptionHandlers ["*"];
                  }
                  
                  // if a handler was found, redirect to it with a handle to the user error; otherwise, convert into a system error
                  
                  if (userExceptionHandler != null) {
                    userException.HttpContext = context;
                    userException.Url = context.Request.Url.AbsoluteUri;
                    // The exception handle is added as the "__Exception" query parameter, joined
                    // with "&" if the configured handler URL already has a query: "Error?x=1"
                    // becomes "Error?x=1&__Exception=...". The redirect that follows is caught
                    // below and sent as a 303.
                    userExceptionHandler += (userExceptionHandler.IndexOf ('?') == -1 ? "?" : "&") + "__Exception=" + HttpUtility.QueryStringEncode (userException.Handle);
                    throw new HttpRedirectException (Root.AppendPath (userExceptionHandler));
                  }
                  else
                    throw new DralenexException ("an unhandled user exception", userException.Message);
                  
                }
                else
                  throw;
              }
              
              // Reached only when processing finished without a redirect, so the loop ends and the
              // writer is sent.
              break;
              
            }
            catch (HttpRedirectException redirex) {
              // A URL redirect ends the request with 303. Otherwise the handler and/or method name
              // are replaced and the loop runs again.
              if (redirex.Url != null) {
                Log.Message ("Redirecting to " + redirex.Url);
                context.Response.StatusCode = 303;
                context.Response.RedirectLocation = redirex.Url;
                return;
              }
              if (redirex.Handler != null)
                handler = redirex.Handler;
              if (redirex.ResponseMethodName != null)
                responseMethodName = redirex.ResponseMethodName;
            }
          }
          
          // A response that produced no writer still gets an empty text/plain body.
          if (writer == null)
            writer = new HttpWriter (context, "text/plain");
          
          // When HttpRequestStatic.IFrame is set, the writer is only stored in context.Items for
          // other code to emit, and nothing is written here.
          if (HttpRequestStatic.IFrame != null) {
            context.Items ["HttpWriter"] = writer;
            return;
          }
          
          context.Response.ContentType = writer.ContentType;
          // A charset is declared only for "text/..." content types; binary types get none.
          context.Response.Charset = writer.ContentType.StartsWith ("text/", StringComparison.Ordinal) ? "UTF-8" : null;
          context.Response.Cache.SetLastModified (writer.LastModified);
          context.Response.Cache.SetCacheability (HttpCacheability.Private);
          // A cacheable handler allows private caching for one hour; otherwise max-age is zero.
          context.Response.Cache.SetMaxAge (new TimeSpan (handler.Cacheable ? 1 : 0, 0, 0));
          context.Response.StatusCode = writer.StatusCode;
          context.Response.StatusDescription = writer.StatusDescription;
          
          // A null file path means the writer holds its content in memory; otherwise the content
          // is a file sent with TransmitFile.
          if (writer.FilePathAndName == null) {
            
            // HTML writers are wrapped by a frame writer, created from the configuration, which
            // renders the final page. Its related resource URLs are kept in context.Items.
            if (writer is HttpHtmlWriter) {
              var frameWriter = configuration.CreateDynamicInstance <HttpHtmlFrameWriter> ("HttpHtmlFrameWriter", context);
              frameWriter.Write (configuration, handler, context, user, (HttpHtmlWriter) writer);
              context.Items ["RelatedResourceUrls"] = frameWriter.RelatedResourceUrls;
              writer = frameWriter;
            }
            
            if (writer.Buffered && writer.Compressible) {
              
              context.Response.BufferOutput = true;
              
              // Missing Accept-Encoding becomes an empty string, which matches neither scheme.
              // gzip is chosen over deflate whenever both are listed, whatever their order.
              string [] encodings = (context.Request.Headers ["accept-encoding"] ?? "").Split (',');
              
              Stream outputStream;
              
              if (Array.FindIndex<string> (encodings, s => s.Trim ().StartsWith ("gzip", StringComparison.OrdinalIgnoreCase)) != -1) {
                // The compression stream is opened with leaveOpen true, so closing it below writes
                // the final compressed data without closing the response stream.
                outputStream = new GZipStream (context.Response.OutputStream, CompressionMode.Compress, true);
                context.Response.AppendHeader ("content-encoding", "gzip");
              }
              else if (Array.FindIndex<string> (encodings, s => s.Trim ().StartsWith ("deflate", StringComparison.OrdinalIgnoreCase)) != -1) {
                outputStream = new DeflateStream (context.Response.OutputStream, CompressionMode.Compress, true);
                context.Response.AppendHeader ("content-encoding", "deflate");
              }
              else
                outputStream = context.Response.OutputStream;
              
              writer.WriteTo (outputStream);
              outputStream.Flush ();
              if (outputStream is GZipStream || outputStream is DeflateStream)
                outputStream.Close ();
            }
            else {
              
              // Unbuffered or incompressible output is streamed straight to the client without
              // compression.
              context.Response.BufferOutput = false;
              
              writer.WriteTo (context.Response.OutputStream);
              context.Response.OutputStream.Flush (); // do not close the response stream, so that other child responses can be written
            }
            
          }
          else {
            
            // The writer's file handle is closed before TransmitFile reads the same path.
            writer.CloseFile ();
            context.Response.BufferOutput = false;
            context.Response.TransmitFile (writer.FilePathAndName);
            context.Response.OutputStream.Flush (); // do not close the response stream, so that other child responses can be written
            
          }
          
          // Flush method occassionally throws an exception if TransmitFile fails, so just bail out appropriately.  No need to do anything about it because TransmitFile presumably logged it.
          
        }
        catch (Exception exception) {
          
          // UserException and DralenexException propagate to the caller after logging; any other
          // failure, including one from the writing steps above, sets status 500.
          Log.Exception (Log.Main, exception);
          
          // UserException and DralenexException are rethrown to the caller; any other failure
          // becomes a 500 status.
          if (exception is UserException)
            throw;
          
          if (exception is DralenexException)
            throw;
          
          context.Response.StatusCode = 500;
          
        }
        
      }
      finally {
        
        context.Response.Flush ();
        
        if (writer != null)
          writer.CloseFile ();
        
      }
      
    }
    
    public Type ResponseType {
      get {
        return _ResponseType;
      }
    }
    
    /// <summary>
    /// True only while the handler is cacheable and DisableServerCaching has not been called; it
    /// reads under the same lock as that method.
    /// </summary>
    public bool ServerCacheable {
      get {
        lock (_Lock)
          return _Cacheable && !_ServerCachingDisabled;
      }
    }
    
    public static HttpHandler Unauthorized {
      get {
        return __Unauthorized;
      }
    }
    
    public string Url {
      get {
        return _Url;
      }
    }
    
    public static string Version (Configuration configuration, HttpContext context, User user, string url) {
      
      Uri uri = new Uri ("http://localhost" + url);
      
      HttpHandler handler = configuration.HttpHandlers [uri.AbsolutePath];
      
      if (handler == null)
        return url;

      string version = handler.CreateResponse (configuration, context, uri.AbsolutePath, user).GetVersion ();
      
      if (version == null)
        return url;
      
      return url + (string.IsNullOrEmpty (uri.Query) ? "?" : "&") + version;
      
    }
    
    /// <summary>
    /// Write-side view of an HttpHandler, used to set the fields that the handler itself exposes
    /// read-only.
    /// </summary>
    public class Initializer : ImmutableObjectWithInitializer.Initializer <HttpHandler> {
      
      public Initializer (HttpHandler @object, bool initialized) : base (@object, initialized) {
        // Starts every handler with an empty access list, so AccessAttributes is never null, even
        // when it is not set.
        @object._AccessAttributes = new ImmutableList <string> ();
      }
      
      public ImmutableList <string> AccessAttributes {
        set {
          _Object._AccessAttributes = value;
        }
      }
      
      public bool Cacheable {
        set {
          _Object._Cacheable = value;
        }
      }
      
      public string Description {
        set {
          _Object._Description = value;
        }
      }
      
      public string ID {
        set {
          _Object._ID = value;
        }
      }
      
      public bool LogEnabled {
        set {
          _Object._LogEnabled = value;
        }
      }
      
      /// <summary>
      /// Rejects types that do not implement IHttpResponse or lack a parameterless constructor,
      /// since CreateResponse instantiates them with Activator.CreateInstance.
      /// </summary>
      public Type ResponseType {
        set {
          if (Array.IndexOf (value.GetInterfaces (), typeof (IHttpResponse)) == -1)
            throw new ArgumentException ("Type '" + value.FullName + "' does not implement IHttpResponse.", "ResponseType");
          _Object._ResponseType = value;
          if (_Object._ResponseType.GetConstructor (new Type [] {}) == null)
            throw new ArgumentException ("Type '" + value.FullName + "' does not have a parameterless constructor.", "ResponseType");
          // _Requires is rebuilt from scratch, so assigning a new type clears flags left over from
          // the previous one.
          _Object._Requires = Requires.None;
          Type [] interfaceTypes = _Object._ResponseType.GetInterfaces ();
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresBrowser)) != -1)
            _Object._Requires |= Requires.Browser;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresFiles)) != -1)
            _Object._Requires |= Requires.Files;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresForm)) != -1)
            _Object._Requires |= Requires.Form;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresHttpHandler)) != -1)
            _Object._Requires |= Requires.HttpHandler;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresQueryString)) != -1)
            _Object._Requires |= Requires.QueryString;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresRequest)) != -1)
            _Object._Requires |= Requires.Request;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresResourcePathAndName)) != -1)
            _Object._Requires |= Requires.ResourcePathAndName;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresUser)) != -1)
            _Object._Requires |= Requires.User;
          if (Array.IndexOf (interfaceTypes, typeof (IRequiresUserException)) != -1)
            _Object._Requires |= Requires.UserException;
          // Dictionary.Add throws when two marked public methods share a name, so overloaded
          // methods carrying HttpMethodAttribute are rejected here.
          _Object._ResponseMethods = new Dictionary <string, MethodInfo> (StringComparer.OrdinalIgnoreCase);
          foreach (MethodInfo methodInfo in _Object._ResponseType.GetMethods (BindingFlags.Instance | BindingFlags.Public))
            if (Attribute.IsDefined (methodInfo, typeof (HttpMethodAttribute))) {
              _Object._ResponseMethods.Add (methodInfo.Name, methodInfo);
            }
        }
      }
      
      /// <summary>
      /// Decides how Matches compares. A URL without any of the listed regex characters gets plain
      /// comparison. One ending in ".(\w)*" whose remainder has none of them becomes a prefix:
      /// "/files/report.(\w)*" keeps "/files/report.", which matches "/files/report.pdf". Anything
      /// else is compiled as a case-insensitive regex.
      /// </summary>
      public string Url {
        set {
          _Object._Url = value;
          // Literal dots in the URL are escaped before compiling, so "." in a pattern only matches
          // a dot, while the other listed characters keep their regex meaning.
          if (_Object._Url != null && _Object._Url.IndexOfAny (new char [] {'$', '^', '{', '[', '(', '|', ')', '*', '+', '?', '\\'}) != -1) {
            if (value.EndsWith (".(\\w)*")) {
              value = value.Substring (0, value.Length - 5);
              if (value.IndexOfAny (new char [] {'$', '^', '{', '[', '(', '|', ')', '*', '+', '?', '\\'}) != -1)
                _Object._UrlRegex = new Regex (_Object._Url.Replace (".", @"\."), RegexOptions.Compiled | RegexOptions.IgnoreCase);
              else
                _Object._UrlPrefix = value;
            }
            else
              _Object._UrlRegex = new Regex (_Object._Url.Replace (".", @"\."), RegexOptions.Compiled | RegexOptions.IgnoreCase);
          }
          else
            _Object._UrlRegex = null;
          
        }
      }
      
    }
    
  }
  
}
