/*
 * Keeps multi-step dialog state on the server between requests, keyed by a random URL-safe handle.
 * The constructor captures selected template values, the current step, earlier steps and an exit
 * URL, then registers the instance in a shared, lock-guarded dictionary and with
 * LongLivedObjectManager. Create returns the handle, Restore finds it again from a request, and
 * Purge drops the entry. __Initialize must run before any instance is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using Dralenex.System;

namespace Dralenex.Present
{
  /// <summary>
  /// Manages a stateful MultiPageForm dialog. The dialog gives users the illusion of state, however, because
  /// HTTP is stateless, the illusion is completely false. That's why some Web sites exhibit funny behaviors when
  /// the browser's Back button is clicked.
  /// </summary>
  public class DialogContext : ILongLivedObject
  {
    /// <summary>
    /// Process-wide registry of live contexts by handle; every read and write goes through
    /// __ContextsLock.
    /// </summary>
    private static Dictionary<string, DialogContext> __Contexts;

    private string _Handle;
    private Dictionary<string, object> _Context;
    private string _Step;
    private Stack<string> _PreviousSteps;
    private string _ExitUrl;
    private static Object __ContextsLock = new Object();

    public const string HandleKey = "__DialogContext";

    /// <summary>
    /// Copies each identifier the template context defines, skipping those in resetIdentifiers
    /// (compared ignoring case); a name listed twice would make Add throw. previousSteps is stored
    /// by reference, not copied.
    /// </summary>
    public DialogContext(ITemplateContext context, IEnumerable<string> identifiers, IEnumerable<string> resetIdentifiers, string step, Stack<string> previousSteps, string exitUrl)
    {
      _Handle = _CreateHandle();
      _Context = new Dictionary<string, object>();

      foreach (string identifier in identifiers)
        if (resetIdentifiers == null || !resetIdentifiers.Contains(identifier, StringComparer.OrdinalIgnoreCase))
          if (context.IsValueDefined(identifier))
            _Context.Add(identifier, context[identifier]);

      _Step = step;
      _PreviousSteps = previousSteps;
      _ExitUrl = exitUrl;

      // The stored value is whatever LongLivedObjectManager.Add returns, cast back to
      // DialogContext.
      lock (__ContextsLock)
        __Contexts.Add(_Handle, (DialogContext)LongLivedObjectManager.Add(this, default(ObjectSize)));
    }

    public object this[string key]
    {
      get
      {
        // Throws KeyNotFoundException for a key not captured at construction; check Keys first.
        return _Context[key];
      }
    }

    public static string Create(ITemplateContext context, IEnumerable<string> identifiers, IEnumerable<string> resetIdentifiers, string step, Stack<string> previousSteps, string exitUrl)
    {
      DialogContext dialogContext = new DialogContext(context, identifiers, resetIdentifiers, step, previousSteps, exitUrl);
      return dialogContext.Handle;
    }

    private string _CreateHandle()
    {
      RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
      // 12 random bytes encode to a 16-character Base64 string with no padding; swapping '/' and
      // '+' makes it usable in a URL.
      byte[] bytes = new byte[12];

      random.GetBytes(bytes);

      return Convert.ToBase64String(bytes).Replace('/', '_').Replace('+', '-').Trim(new char[] { '=' });
    }

    public string ExitUrl
    {
      get
      {
        return _ExitUrl;
      }
    }

    public static DialogContext GetContext(string handle)
    {
      lock (__ContextsLock)
      {
        // Null, empty or unknown handles all yield null rather than throwing.
        if (!String.IsNullOrEmpty(handle) && __Contexts.ContainsKey(handle))
          return __Contexts[handle];

        return null;
      }
    }

    public string GetName()
    {
      return null;
    }

    public string Handle
    {
      get
      {
        return _Handle;
      }
    }

    [InvokeDuringInitialization]
    private static void __Initialize()
    {
      __Contexts = new Dictionary<string, DialogContext>();
    }

    public Dictionary<string, object>.KeyCollection Keys
    {
      get
      {
        return _Context.Keys;
      }
    }

    public Stack<string> PreviousSteps
    {
      get
      {
        return _PreviousSteps;
      }
    }

    public void Purge()
    {
      __Purge(this);
    }

    private static void __Purge(DialogContext context)
    {
      lock (__ContextsLock)
      {
        // Both registries are cleared under one lock, so GetContext never sees a half-removed
        // context.
        LongLivedObjectManager.Remove(context, default(ObjectSize));
        __Contexts.Remove(context._Handle);
      }
    }

    public static DialogContext Restore(NameValueCollection queryString, NameValueCollection form)
    {
      // The query string wins; the form field is read only when the query-string value is null or
      // empty.
      string handle = queryString[DialogContext.HandleKey];

      if (String.IsNullOrEmpty(handle))
        handle = form[DialogContext.HandleKey];

      return GetContext(handle);
    }

    public string Step
    {
      get
      {
        return _Step;
      }
    }
  }
}
