/*
 * Static logging facade over SmartInspect that sends each entry to a session stored per HTTP
 * request. StartSession picks or creates a SmartInspect instance, keyed by user id or the shared
 * default, and stores a new Session for the request. GetSession reads that session back and yields
 * null while it is missing or switched off, so every public logging call then does nothing. Each
 * public call has an internal twin that takes an explicit session. Counters and watches go to the
 * main session instead, and a timer disposes the per-user instances every fifteen minutes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Net.Mail;
using System.Threading;
using System.Web;
using Gurock.SmartInspect;

namespace Dralenex.System
{
  public static class Log
  {
    /// <summary>
    /// Guards __SmartInspects; taken by initialization, StartSession, EndSessions and Purge, which
    /// also runs on the timer thread.
    /// </summary>
    private static object __SmartInspectsLock = new object();
    /// <summary>
    /// Per-user instances keyed by user id; the shared default instance is never stored here, so
    /// Purge and EndSessions leave it alone.
    /// </summary>
    private static Dictionary<string, SmartInspect> __SmartInspects;
    /// <summary>
    /// Kept in a static field so the timer stays referenced and keeps firing.
    /// </summary>
    private static Timer __PurgeTimer;
    private static Session __AccessControl;
    private static Delegate __WriteHelp;

    public static Session AccessControl
    {
      get { return __AccessControl; }
    }

    public static void DbCommand(string message, DbCommand command)
    {
      Session session = GetSession();
      if (session == null)
        return;

      DbCommand(session, message, command);
    }

    internal static void DbCommand(Session session, string message, DbCommand command)
    {
      session.LogDbCommand(message, command);
    }

    /// <summary>
    /// Works on the main session rather than the request session, and only while the main session
    /// is on.
    /// </summary>
    public static void Decrement(string name)
    {
      if (!Main.IsOn())
        return;

      Main.DecCounter(name);
    }

    public static bool Enabled
    {
      // True only when the current request has a session and that session is on.
      get { return GetSession() != null; }
    }

    /// <summary>
    /// Switches off every per-user instance but keeps it in the dictionary; StartSession reuses an
    /// existing entry as is, so that user stays disabled until Purge removes the entry.
    /// </summary>
    public static void EndSessions()
    {
      lock (__SmartInspectsLock)
      {
        foreach (SmartInspect smartInspect in __SmartInspects.Values)
          smartInspect.Enabled = false;
      }
    }

    public static void EnterMethod(string methodName)
    {
      Session session = GetSession();
      if (session == null)
        return;

      EnterMethod(session, methodName);
    }

    internal static void EnterMethod(Session session, string methodName)
    {
      session.EnterMethod(methodName);
    }

    public static void Exception(Exception e)
    {
      Session session = GetSession();
      if (session == null)
        return;

      session.LogException(e);
    }

    internal static void Exception(Session session, Exception e)
    {
      session.LogException(e);
    }

    public static void Exception(DralenexException e)
    {
      Session session = GetSession();
      if (session == null)
        return;

      session.LogDralenexException(e);
    }

    internal static void Exception(Session session, DralenexException e)
    {
      session.LogDralenexException(e);
    }

    /// <summary>
    /// Null comes back both when no session was stored for the request and when one is stored but
    /// switched off.
    /// </summary>
    internal static Session GetSession()
    {
      Session session = HttpRequestStatic.Get<Session>();
      if (session == null)
        return null;

      if (!session.IsOn())
        return null;

      return session;
    }

    public static void HttpRequest(string message, HttpRequest request)
    {
      Session session = GetSession();
      if (session == null)
        return;

      HttpRequest(session, message, request);
    }

    internal static void HttpRequest(Session session, string message, HttpRequest request)
    {
      session.LogHttpRequest(message, request);

      try
      {
        // The callback is invoked late-bound with the client address and relative path joined by
        // two spaces; any exception from it or from building those arguments is swallowed so that
        // request logging goes on.
        if (__WriteHelp != null)
          __WriteHelp.DynamicInvoke(-1, request.UserHostAddress + "  " + Root.GetRelativePath(request.Url.PathAndQuery), true);
      }
      catch { }
    }

    public static void HttpResponse(string message, HttpResponse response)
    {
      Session session = GetSession();
      if (session == null)
        return;

      HttpResponse(session, message, response);
    }

    internal static void HttpResponse(Session session, string message, HttpResponse response)
    {
      session.LogHttpResponse(message, response);
    }

    public static void Increment(string name)
    {
      if (!Main.IsOn())
        return;

      Main.IncCounter(name);
    }

    /// <summary>
    /// Runs at startup: creates the dictionary, the AccessControl session on the shared instance,
    /// and the purge timer, first due after fifteen minutes and then every fifteen.
    /// </summary>
    [InvokeDuringInitialization]
    static void __Initialize()
    {
      lock (__SmartInspectsLock)
      {
        __SmartInspects = new Dictionary<string, SmartInspect>();
        __AccessControl = new Session(SiAuto.Si, "AccessControl");
        __PurgeTimer = new Timer(Purge, null, new TimeSpan(0, 15, 0), new TimeSpan(0, 15, 0));
      }
    }

    /// <summary>
    /// Stores the delegate that HttpRequest invokes; passing null turns that extra output off.
    /// </summary>
    public static void Initialize(Delegate writeHelp)
    {
      __WriteHelp = writeHelp;
    }

    public static void LeaveMethod(string methodName)
    {
      Session session = GetSession();
      if (session == null)
        return;

      LeaveMethod(session, methodName);
    }

    internal static void LeaveMethod(Session session, string methodName)
    {
      session.LeaveMethod(methodName);
    }

    public static void MailMessage(string message, SmtpClient smtp, MailMessage mailMessage)
    {
      Session session = GetSession();
      if (session == null)
        return;

      MailMessage(session, message, smtp, mailMessage);
    }

    internal static void MailMessage(Session session, string message, SmtpClient smtp, MailMessage mailMessage)
    {
      session.LogMailMessage(message, smtp, mailMessage);
    }

    internal static Session Main
    {
      get { return SiAuto.Main; }
    }

    public static void Message(string message)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Message(session, message);
    }

    internal static void Message(Session session, string message)
    {
      session.LogMessage(message);
    }

    public static void Message(string message, global::System.Drawing.Color color)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Message(session, message, color);
    }

    internal static void Message(Session session, string message, global::System.Drawing.Color color)
    {
      // The color applies to this one entry and is reset afterwards, so later entries on the same
      // session keep the default.
      session.Color = color;
      session.LogMessage(message);
      session.ResetColor();
    }

    /// <summary>
    /// Disposes and forgets every per-user instance; the optional state argument lets it serve as
    /// the timer callback, and the next StartSession for a user builds a new instance.
    /// </summary>
    public static void Purge(object state = null)
    {
      lock (__SmartInspectsLock)
      {
        foreach (SmartInspect smartInspect in __SmartInspects.Values)
          smartInspect.Dispose();

        __SmartInspects.Clear();
      }
    }

    /// <summary>
    /// Stores the given session for the current request and returns the one that was active before,
    /// or null if none was stored or it was off.
    /// </summary>
    internal static Session SetSession(Session session)
    {
      Session result = GetSession();
      HttpRequestStatic.Set<Session>(session);

      return result;
    }

    // This will create the SmartInspect object if it doesn't exist
    public static void StartSession(string connections, string userId, string httpHandlerId, ClockResolution clockResolution)
    {
      SmartInspect smartInspect;

      lock (__SmartInspectsLock)
      {
        // A non-null user id gets its own instance, created on first use with the given
        // connections or an asynchronous TCP default; a null user id logs through the shared
        // default instance.
        if (userId != null)
        {
          if (!__SmartInspects.TryGetValue(userId, out smartInspect))
          {
            smartInspect = new SmartInspect(userId) { Connections = connections ?? "tcp(async.enabled=true)", Enabled = true };
            __SmartInspects.Add(userId, smartInspect);
          }
        }
        else
          smartInspect = SiAuto.Si;

        // The resolution is applied on every call, so for a shared or reused instance the latest
        // caller's value wins.
        smartInspect.Resolution = clockResolution;
      }

      // Each call wraps the instance in a new session named by the handler id and makes it the
      // request's session, replacing any earlier one.
      SetSession(new Session(smartInspect, httpHandlerId));
    }

    public static void Url(string message, Url url)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Url(session, message, url);
    }

    internal static void Url(Session session, string message, Url url)
    {
      session.LogUrl(message, url);
    }

    public static void User(string message, User user)
    {
      Session session = GetSession();
      if (session == null)
        return;

      User(session, message, user);
    }

    internal static void User(Session session, string message, User user)
    {
      session.LogUser(message, user);
    }

    public static void Value(string message, object value)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Value(session, message, value);
    }

    internal static void Value(Session session, string message, object value)
    {
      // The value is rendered through ToString into a data viewer and logged as a message, so it
      // must not be null.
      var viewerContext = new DataViewerContext();
      viewerContext.AppendText(value.ToString());
      session.LogCustomContext(message, LogEntryType.Message, viewerContext);
    }

    public static void Values(string message, NameValueCollection values)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Values(session, message, values);
    }

    internal static void Values(Session session, string message, NameValueCollection values)
    {
      // Each key of the collection becomes one key/value row, logged as an object entry.
      var viewerContext = new ValueListViewerContext();
      foreach (string key in values.AllKeys)
        viewerContext.AppendKeyValue(key, values[key]);

      session.LogCustomContext(message, LogEntryType.Object, viewerContext);
    }

    public static void Warning(string message)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Warning(session, message);
    }

    internal static void Warning(Session session, string message)
    {
      session.LogWarning(message);
    }

    public static void Warning(string message, global::System.Drawing.Color color)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Warning(session, message, color);
    }

    internal static void Warning(Session session, string message, global::System.Drawing.Color color)
    {
      session.Color = color;
      session.LogWarning(message);
      session.ResetColor();
    }

    public static void Watch(string name, object value)
    {
      if (!Main.IsOn())
        return;

      Main.Watch(name, value);
    }

    public static void Xml(string title, string xml)
    {
      Session session = GetSession();
      if (session == null)
        return;

      Xml(session, title, xml);
    }

    internal static void Xml(Session session, string title, string xml)
    {
      // Logged as source text with XML highlighting, under the given title.
      session.LogSource(title, xml, SourceId.Xml);
    }
  }
}
