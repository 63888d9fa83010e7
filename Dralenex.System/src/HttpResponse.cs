using System;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Web;

namespace Dralenex.System
{
  /// <summary>
  /// Represents an HTTP response handled by a custom component.
  /// </summary>
  public class CustomHttpResponse : IHttpResponse
  {
    #region Fields
    private Configuration _Configuration;
    private HttpContext _HttpContext;
    #endregion

    #region Properties
    /// <summary>
    /// Gets or sets the configuration.
    /// </summary>
    public Configuration Configuration
    {
      get
      {
        return this._Configuration;
      }
      set
      {
        this._Configuration = value;
      }
    }

    /// <summary>
    /// Gets the version of the component.
    /// </summary>
    public string GetVersion()
    {
      return null;
    }

    /// <summary>
    /// Gets or sets the HTTP context.
    /// </summary>
    public HttpContext HttpContext
    {
      get
      {
        return _HttpContext;
      }
      set
      {
        _HttpContext = value;
      }
    }

    /// <summary>
    /// Processes the HTTP response.
    /// </summary>
    /// <returns>
    /// The HTTP writer for text output to the client.
    /// </returns>
    public virtual HttpWriter ProcessRequest()
    {
      return null;
    }
    #endregion
  }

  /// <summary>
  /// Represents an HTTP response handled by an empty HTML page.
  /// </summary>
  public class HttpBlank : IHttpResponse
  {
    #region Fields
    private Configuration _Configuration;
    private HttpContext _HttpContext;
    #endregion

    #region Properties
    /// <summary>
    /// Sets the configuration.
    /// </summary>
    public Configuration Configuration
    {
      set
      {
        this._Configuration = value;
      }
    }

    /// <summary>
    /// Gets the version of the component.
    /// </summary>
    public string GetVersion()
    {
      return null;
    }

    /// <summary>
    /// Sets the HTTP context.
    /// </summary>
    public HttpContext HttpContext
    {
      set
      {
        _HttpContext = value;
      }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Processes the HTTP response.
    /// </summary>
    /// <returns>
    /// The HTTP writer for text output to the client.
    /// </returns>
    public HttpWriter ProcessRequest()
    {
      return new HttpHtmlWriter(_HttpContext);
    }
    #endregion
  }

  /// <summary>
  /// Represents an <see cref="IHttpResponse"/> component that produces a status code error response.
  /// </summary>
  public class HttpError : IHttpResponse
  {
    private Configuration _Configuration;
    private HttpContext _HttpContext;
    private int _StatusCode;

    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.HttpError"/> class.
    /// </summary>
    protected HttpError(int statusCode)
    {
      _StatusCode = statusCode;
    }

    /// <summary>
    /// Sets the configuration.
    /// </summary>
    public Configuration Configuration
    {
      set
      {
        this._Configuration = value;
      }
    }

    /// <summary>
    /// Gets the version of this component.
    /// </summary>
    /// <returns>
    /// Always returns <b>null</b>.
    /// </returns>
    public string GetVersion()
    {
      return null;
    }

    /// <summary>
    /// Sets the HTTP context.
    /// </summary>
    public HttpContext HttpContext
    {
      set
      {
        _HttpContext = value;
      }
    }

    /// <summary>
    /// Executes this component.
    /// </summary>
    /// <returns>
    /// The <see cref="Dralenex.System.HttpWriter"/> to use to output the response.
    /// </returns>
    public HttpWriter ProcessRequest()
    {
      // Plain-text body carrying only the given status code, for example 404 for
      // HttpNotFoundError.
      return new HttpWriter(_HttpContext, "text/plain") { StatusCode = _StatusCode };
    }
  }

  /// <summary>
  /// Represents an <see cref="IHttpResponse"/> component that produces an HTTP 403 Forbidden response.
  /// </summary>
  public sealed class HttpForbiddenError : HttpError
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.HttpForbiddenError"/> class.
    /// </summary>
    public HttpForbiddenError() : base(403)
    {
    }
  }

  /// <summary>
  /// Represents an <see cref="IHttpResponse"/> component that produces an HTTP 404 Not Found response.
  /// </summary>
  public sealed class HttpNotFoundError : HttpError
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.HttpNotFoundError"/> class.
    /// </summary>
    public HttpNotFoundError() : base(404)
    {
    }
  }

  /// <summary>
  /// Represents an <see cref="IHttpResponse"/> component that produces an HTTP 500 Server Error response.
  /// </summary>
  public sealed class HttpServerError : HttpError
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.HttpServerError"/> class.
    /// </summary>
    public HttpServerError() : base(500)
    {
    }
  }

  /// <summary>
  /// Represents an <see cref="IHttpResponse"/> component that produces an HTTP 401 Unauthorized response.
  /// </summary>
  public sealed class HttpUnauthorizedError : HttpError
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.HttpUnauthorizedError"/> class.
    /// </summary>
    public HttpUnauthorizedError() : base(401)
    {
    }
  }

  /// <summary>
  /// IFrame response handler for the Dralenex Framework.
  /// </summary>
  public sealed class IFrame : IHttpResponse, IRequiresUser
  {
    private Configuration _Configuration;
    private HttpContext _HttpContext;
    private User _User;
    private HttpHtmlWriter _HtmlHttpWriter;


    /// <summary>
    /// Gets or sets the configuration.
    /// </summary>
    public Configuration Configuration
    {
      get
      {
        return this._Configuration;
      }
      set
      {
        this._Configuration = value;
      }
    }

    /// <summary>
    /// Executes the request for a given URL and return its HTTP writer.
    /// </summary>
    /// <param name="url">
    /// The URL to execute.
    /// </param>
    /// <param name="type">
    /// The type of IFrame.
    /// </param>
    /// <returns>
    /// The HTTP writer for text output to the client.
    /// </returns>
    public HttpWriter ExecuteUrl(string url, string type)
    {
      // The flag set here marks the nested request, so ProcessRequest rejects an IFrame requested
      // inside another IFrame.
      if (!string.IsNullOrEmpty(type))
      {
        HttpRequestStatic.IFrame = type;
      }
      else
      {
        HttpRequestStatic.IFrame = "IFrame";
      }

      // Runs the inner URL in-process on a new context, copying the outer verb, user agent and
      // cookies so the same session applies.
      var context = new HttpContext(new IFrameWorkerRequest(url, _HttpContext.Request.RequestType, _HttpContext.Request.UserAgent, _HttpContext.Request.Headers["Cookie"]));
      HttpHandler.ProcessRequest(this._Configuration, context);
      // Cleared right after processing; if ProcessRequest throws, the flag stays set.
      HttpRequestStatic.IFrame = null;
      var w = (HttpWriter)context.Items["HttpWriter"];
      if (w is HttpHtmlWriter)
      {
        // Inner HTML is returned as text for embedding, with its frame style turned off.
        w.ContentType = "text/plain";
        _HtmlHttpWriter = (HttpHtmlWriter)w;
        _HtmlHttpWriter.Frame.Style = "None";
        if (_HtmlHttpWriter.YuiVersion >= 3)
        {
          _HtmlHttpWriter.NodeIndex.WriteIndexDOM(_HtmlHttpWriter, true);
        }
      }
      return w;
    }

    /// <summary>
    /// Executes the request for a given URL and return its HTTP writer.
    /// </summary>
    /// <param name="configuration">
    /// The configuration.
    /// </param>
    /// <param name="url">
    /// The URL to execute.
    /// </param>
    /// <param name="type">
    /// The type of IFrame.
    /// </param>
    /// <param name="context">
    /// The HTTP context.
    /// </param>
    /// <param name="user">
    /// The user.
    /// </param>
    /// <returns>
    /// The HTTP writer for text output to the client.
    /// </returns>
    public HttpWriter ExecuteUrl(Configuration configuration, string url, string type, HttpContext context, User user)
    {
      // Sets the state needed by the other ExecuteUrl when this object was not set up by the
      // handler.
      this._Configuration = configuration;
      _HttpContext = context;
      _User = user;
      return ExecuteUrl(url, type);
    }

    /// <summary>
    /// Gets the version of this component.
    /// </summary>
    /// <returns>
    /// Always returns <b>null</b>.
    /// </returns>
    public string GetVersion()
    {
      return null;
    }

    /// <summary>
    /// Gets or sets the current HTTP context.
    /// </summary>
    public HttpContext HttpContext
    {
      get
      {
        return _HttpContext;
      }
      set
      {
        _HttpContext = value;
      }
    }

    /// <summary>
    /// Processes the HTTP response.
    /// </summary>
    /// <returns>
    /// The HTTP writer for text output to the client.
    /// </returns>
    /// <exception cref="HttpRedirectException">
    /// The request is already being processed within an IFrame.
    /// </exception>
    public HttpWriter ProcessRequest()
    {
      if (HttpRequestStatic.IFrame != null)
      {
        throw new HttpRedirectException(HttpHandler.NotFound);
      }
      // The first query string value is taken as the target URL, whatever its key.
      var url = _HttpContext.Request.QueryString[0];
      var type = _HttpContext.Request.QueryString["Type"];
      return ExecuteUrl(url, type);
    }

    /// <summary>
    /// Sets the user.
    /// </summary>
    public User User
    {
      set
      {
        _User = value;
      }
    }

    /// <summary>
    /// Writes the specified string to the IFrame string buffer.
    /// </summary>
    /// <param name="s">
    /// The string to write.
    /// </param>
    /// <param name="newLine">
    /// <b>true</b> if new line; otherwise, <b>false</b>.
    /// </param>
    public void Write(string s, bool newLine)
    {
      // Needs an earlier ExecuteUrl that produced an HTML writer; the newLine flag is ignored.
      _HtmlHttpWriter.Write(s);
    }

    // Class IFrameWorkerRequest
    // Emulates a HttpWorkerRequest so that we can use it to process an HttpRequest we'll be able to use
    // to generate a response through the Response component we'll have created.
    private class IFrameWorkerRequest : HttpWorkerRequest
    {
      private Uri _Uri;
      private string _RequestType;
      private string _UserAgent;
      private string _Cookie;
      public IFrameWorkerRequest(string url, string requestType, string userAgent, string cookie)
      {
        // A relative URL is made absolute under localhost and the application root, so Uri can
        // parse it.
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
          _Uri = new Uri("http://localhost" + Root.AppendPath(url));
        }
        else
        {
          _Uri = new Uri(url);
        }
        _RequestType = requestType;
        _UserAgent = userAgent;
        _Cookie = cookie;
      }
      public override void EndOfRequest()
      {
      }
      public override void FlushResponse(bool finalFlush)
      {
      }
      public override string GetHttpVerbName()
      {
        return _RequestType;
      }
      public override string GetHttpVersion()
      {
        return "HTTP/1.1";
      }
      public override string GetKnownRequestHeader(int index)
      {
        if (index == HttpWorkerRequest.HeaderUserAgent)
        {
          // Falls back to a fixed browser string when the outer request had no user agent.
          return _UserAgent ?? "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
        }
        if (index == HttpWorkerRequest.HeaderCookie)
        {
          return _Cookie;
        }
        return base.GetKnownRequestHeader(index);
      }
      public override string GetLocalAddress()
      {
        return _Uri.Host;
      }
      public override int GetLocalPort()
      {
        return _Uri.Port;
      }
      public override string GetQueryString()
      {
        // Drops the leading "?": "?a=1" becomes "a=1".
        if (_Uri.Query != "")
        {
          return _Uri.Query.Substring(1);
        }
        return "";
      }
      public override string GetRawUrl()
      {
        return _Uri.PathAndQuery;
      }
      public override string GetRemoteAddress()
      {
        return GetLocalAddress();
      }
      public override int GetRemotePort()
      {
        return 0;
      }
      public override string GetUriPath()
      {
        return _Uri.AbsolutePath;
      }
      public override void SendKnownResponseHeader(int index, string value)
      {
      }
      public override void SendResponseFromFile(IntPtr handle, long offset, long length)
      {
        // Responses are collected by the HttpWriter, not sent through the worker request, so the
        // send methods do nothing or throw.
        throw new Exception("The method or operation is not implemented.");
      }
      public override void SendResponseFromFile(string filename, long offset, long length)
      {
        throw new Exception("The method or operation is not implemented.");
      }
      public override void SendResponseFromMemory(byte[] data, int length)
      {
        throw new Exception("The method or operation is not implemented.");
      }
      public override void SendStatus(int statusCode, string statusDescription)
      {
      }
      public override void SendUnknownResponseHeader(string name, string value)
      {
      }
    }
  }
}
