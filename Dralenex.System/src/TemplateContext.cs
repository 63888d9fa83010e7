/*
 * Holds the state a template runs against, plus a process-wide cache of objects that expire.
 * TemplateContext takes request data from a parent context or another context. It stores script
 * values in a list whose visible part ends at a moving index. TemplateContextScope captures that
 * index at BeginScope and restores it on Dispose, so values set inside a using block disappear
 * when the block ends. Public names starting with "@" fall back to configuration scripts, and each
 * lookup result is cached in the context. ProcessRequest drives one request: parse, check the
 * extension, collect watches, initialize, then run the root template inside one scope.
 * LongLivedObjectManager keeps three size-capped lists and purges entries on a five-minute timer
 * or when a list is full.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace Dralenex.System
{
  /// <summary>
  /// Values set through either indexer go into the owning context at its current scope index.
  /// Dispose restores only the index captured at creation, so nested scopes must be disposed
  /// innermost first, as using blocks do.
  /// </summary>
  public class TemplateContextScope : IDisposable
  {
    private TemplateContext _Context;
    private int _ScopeStartIndex;

    internal TemplateContextScope(TemplateContext context, int scopeStartIndex)
    {
      _Context = context;
      _ScopeStartIndex = scopeStartIndex;
    }

    public object this[string name]
    {
      set
      {
        if (name != null)
        {
          _Context.SetValue(new TemplateContextValue() { Name = name, Value = value });
        }
      }
    }

    /// <summary>
    /// The localOnly flag becomes the entry's Private flag, which the context's getter must match
    /// exactly. A local entry is therefore invisible to plain lookups, and a plain entry is
    /// invisible to local ones.
    /// </summary>
    public object this[string name, bool localOnly]
    {
      set
      {
        if (name != null)
        {
          _Context.SetValue(new TemplateContextValue() { Name = name, Value = value, Private = localOnly });
        }
      }
    }

    public void Dispose()
    {
      // Entries set during the scope stay in the list above the restored index; lookups stop below
      // it, and later SetValue calls overwrite those slots.
      _Context.EndScope(_ScopeStartIndex);
    }
  }

  /// <summary>
  /// Root is the template pushed onto an empty stack and becomes null again when the last template
  /// is popped. Caller is the top template, or null when the stack is empty; Pop on an empty stack
  /// throws, as Stack&lt;T&gt; does.
  /// </summary>
  public class TemplateStack
  {
    private Stack<Template> _Stack;
    private Template _Root;

    internal TemplateStack()
    {
      _Stack = new Stack<Template>();
    }

    public Template Caller
    {
      get
      {
        if (_Stack.Count > 0)
        {
          return _Stack.Peek();
        }
        else
        {
          return null;
        }
      }
    }

    public void Pop()
    {
      _Stack.Pop();
      if (_Stack.Count == 0)
      {
        _Root = null;
      }
    }

    public void Push(Template template)
    {
      if (_Stack.Count == 0)
      {
        _Root = template;
      }
      _Stack.Push(template);
    }

    public Template Root
    {
      get
      {
        return _Root;
      }
    }
  }

  public sealed class TemplateContext : ITemplateContext, IScriptContext, IHttpResponse, IRequiresFiles, IRequiresForm, IRequiresHttpHandler, IRequiresResourcePathAndName, IRequiresQueryString, IRequiresUser, IRequiresUserException, IRequiresBrowser, ICloneable
  {
    private ITemplateContext _ParentContext;

    private TemplateStack _Stack;

    private Configuration _Configuration;
    private HttpContext _HttpContext;
    private TemplateHttpHandler _HttpHandler;
    private string _ResourcePathAndName;

    private HttpBrowserCapabilities _Browser;
    private HttpFileCollection _Files;
    private NameValueCollection _Form;
    private NameValueCollection _QueryString;

    private User _User;
    private UserException _UserException;

    /// <summary>
    /// Entries from index 0 to _ScopeStartIndex - 1 are visible, with the newest last; entries at
    /// or past that index are leftovers of ended scopes waiting to be overwritten.
    /// </summary>
    private List<TemplateContextValue> _Values;
    /// <summary>
    /// Cache of "@" lookups, including null entries for names that have no configuration script.
    /// One entry is added per uncached lookup, and nothing in this class removes them.
    /// </summary>
    private List<TemplateContextValue> _GlobalValues;
    private int _ScopeStartIndex;

    /// <summary>
    /// Identifiers whose public assignments SetValue logs; AddWatch keeps them unique, ignoring
    /// case.
    /// </summary>
    private List<string> _Watches;

    private Url _Url;

    public TemplateContext()
    {
      _Stack = new TemplateStack();
      _Values = new List<TemplateContextValue>();
      _GlobalValues = new List<TemplateContextValue>();
      _Watches = new List<string>();
    }

    /// <summary>
    /// The url is appended to a fixed host to form an absolute Uri, so its path and query can be
    /// split. For "/a/page.htm?x=1" the handler is looked up under "/a/page.htm" and the query
    /// string holds x=1. A url without a leading slash would run into the host name. The form
    /// starts empty and files stay null.
    /// </summary>
    public TemplateContext(string url, ITemplateContext parentContext)
      : this()
    {
      Uri uri = new Uri("http://localhost" + url);
      _ParentContext = parentContext;
      _Browser = parentContext.Browser;
      _Configuration = parentContext.Configuration;
      _Form = new NameValueCollection();
      _HttpContext = parentContext.HttpContext;
      _HttpHandler = (TemplateHttpHandler)parentContext.Configuration.HttpHandlers[uri.AbsolutePath];
      _QueryString = HttpUtility.ParseQueryString(uri.Query);
      _ResourcePathAndName = uri.AbsolutePath;
      _User = parentContext.User;
    }

    public TemplateContext(Url url, TemplateHttpHandler httpHandler, ITemplateContext parentContext)
      : this()
    {
      _ParentContext = parentContext;
      _Browser = parentContext.Browser;
      _Configuration = parentContext.Configuration;
      _Form = new NameValueCollection();
      _HttpContext = parentContext.HttpContext;
      _HttpHandler = httpHandler;
      _QueryString = url.QueryString;
      _ResourcePathAndName = url.ResourcePathAndName;
      _User = parentContext.User;
    }

    /// <summary>
    /// Copies request data only. Values, watches, the template stack and UserException start fresh,
    /// and the scope index starts at zero.
    /// </summary>
    public TemplateContext(TemplateContext context)
      : this()
    {
      _Browser = context._Browser;
      _Configuration = context._Configuration;
      _Files = context._Files;
      _Form = context._Form;
      _HttpContext = context._HttpContext;
      _HttpHandler = context._HttpHandler;
      _QueryString = context._QueryString;
      _ResourcePathAndName = context._ResourcePathAndName;
      _User = context._User;
      _ParentContext = context._ParentContext;
    }

    /// <summary>
    /// Copies the lists but not the entries in them, and the scope index, so the clone sees the
    /// values visible here.
    /// </summary>
    public object Clone()
    {
      TemplateContext clone = new TemplateContext();
      clone._Browser = _Browser;
      clone._Configuration = _Configuration;
      clone._Files = _Files;
      clone._Form = _Form;
      clone._HttpContext = _HttpContext;
      clone._HttpHandler = _HttpHandler;
      clone._QueryString = _QueryString;
      clone._ResourcePathAndName = _ResourcePathAndName;
      clone._User = _User;
      clone._ParentContext = _ParentContext;
      foreach (TemplateContextValue value in _Values)
      {
        clone._Values.Add(value);
      }
      foreach (TemplateContextValue value in _GlobalValues)
      {
        clone._GlobalValues.Add(value);
      }
      foreach (string watch in _Watches)
      {
        clone._Watches.Add(watch);
      }
      clone._ScopeStartIndex = _ScopeStartIndex;
      return clone;
    }

    /// <summary>
    /// The new path is the one later used by Url and by the extension check in ProcessRequest.
    /// </summary>
    public TemplateContext(TemplateContext context, string resourcePathAndName)
      : this(context)
    {
      _ResourcePathAndName = resourcePathAndName;
    }

    public object this[string name]
    {
      get
      {
        return this[name, false];
      }
    }

    /// <summary>
    /// Searches back from the newest visible entry, so an inner assignment shadows an outer one of
    /// the same name. Names match ignoring case, and Private must equal the argument. With x=1 then
    /// x=2 visible, this["x"] yields 2. The name must not be null, because StartsWith is called on
    /// it.
    /// </summary>
    public object this[string name, bool @private]
    {
      get
      {
        object value = null;
        bool isDefined = false;
        bool isGlobal = false;

        for (int i = _ScopeStartIndex - 1; i >= 0; i--)
        {
          if (_Values[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            _Values[i].Private == @private)
          {
            isDefined = true;
            value = _Values[i].Value;
            break;
          }
        }
        // Names starting with "@" are also looked up in the global list. A cached configuration
        // script overrides a scoped value of the same name; a cached miss leaves it.
        if (name.StartsWith("@"))
        {
          for (int i = _GlobalValues.Count - 1; i >= 0; i--)
          {
            if (_GlobalValues[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
              _GlobalValues[i].Private == @private)
            {
              isGlobal = true;
              value = _GlobalValues[i].Value ?? value;
              break;
            }
          }
        }
        // For an uncached public "@" name, the configuration is asked when nothing is defined in
        // scope, or when the scoped value is a Script whose User is set. Any other scoped value is
        // returned as found.
        if (name.StartsWith("@") && !@private && !isGlobal)
        {
          if (!isDefined || value as Script != null && ((Script)value).User != null)
          {
            Script script = _Configuration.Scripts[name, User];
            if (script != null)
            {
              isDefined = true;
              isGlobal = true;
              value = script;
            }
            // The result is cached even when no script exists, so later lookups of the same name
            // skip the configuration; the cached value is then null.
            _GlobalValues.Add(new TemplateContextValue
            {
              Name = name,
              Value = script
            });
          }
        }
        return value;
      }
    }

    /// <summary>
    /// Exception, Url and User are served from the context itself, each passed through Evaluate
    /// under its own name. Any other reserved word falls back to a public lookup of its Identifier.
    /// </summary>
    public object this[ReservedIdentifier reservedIdentifier]
    {
      get
      {
        if (reservedIdentifier.Name.Equals("Exception", StringComparison.OrdinalIgnoreCase))
        {
          if (UserException == null)
          {
            return null;
          }
          else
          {
            return reservedIdentifier.Evaluate(UserException.Handle, "Exception", this);
          }
        }
        else if (reservedIdentifier.Name.Equals("Url", StringComparison.OrdinalIgnoreCase))
        {
          return reservedIdentifier.Evaluate(new Url(ResourcePathAndName, _QueryString), "Url", this);
        }
        else if (reservedIdentifier.Name.Equals("User", StringComparison.OrdinalIgnoreCase))
        {
          // Every read of User calls DisableServerCaching on the handler, when there is one,
          // before evaluating. User must be set, since its Id is read.
          if (_HttpHandler != null)
          {
            _HttpHandler.DisableServerCaching();
          }
          return reservedIdentifier.Evaluate(User.Id, "User", this);
        }
        else
        {
          return this[reservedIdentifier.Identifier];
        }
      }
    }

    public void AddWatch(string identifier)
    {
      if (_Watches.FindIndex(delegate(string s) { return s.Equals(identifier, StringComparison.OrdinalIgnoreCase); }) == -1)
      {
        _Watches.Add(identifier);
      }
    }

    /// <summary>
    /// Must be paired with Dispose, usually through using; until then each SetValue extends the
    /// current scope.
    /// </summary>
    public TemplateContextScope BeginScope()
    {
      return new TemplateContextScope(this, _ScopeStartIndex);
    }

    public HttpBrowserCapabilities Browser
    {
      get
      {
        return _Browser;
      }
      set
      {
        _Browser = value;
      }
    }

    public Configuration Configuration
    {
      get
      {
        return _Configuration;
      }
      set
      {
        _Configuration = value;
      }
    }

    internal void EndScope(int scopeStartIndex)
    {
      _ScopeStartIndex = scopeStartIndex;
    }

    public HttpFileCollection Files
    {
      set
      {
        _Files = value;
      }
    }

    public NameValueCollection Form
    {
      set
      {
        _Form = value;
      }
    }

    public string GetVersion()
    {
      return null;
    }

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
    /// The setter casts, so assigning a handler that is not a TemplateHttpHandler throws
    /// InvalidCastException.
    /// </summary>
    public HttpHandler HttpHandler
    {
      get
      {
        return _HttpHandler;
      }
      set
      {
        _HttpHandler = (TemplateHttpHandler)value;
      }
    }

    /// <summary>
    /// The interpreter comes from the context's own handler, while the httpHandler argument is
    /// passed on; ProcessRequest passes that same handler. A handler must be set first.
    /// </summary>
    public void Initialize(TemplateHttpHandler httpHandler, TemplateContextScope scope)
    {
      _HttpHandler.Template.Interpreter.InitializeContext(httpHandler, scope, _QueryString, _Form, _Files, _User);
    }

    /// <summary>
    /// Unlike the indexer, this counts only public scoped entries. Globals and configuration
    /// scripts are not consulted, so an "@" name resolved through configuration reports false.
    /// </summary>
    public bool IsValueDefined(string name)
    {
      for (int i = _ScopeStartIndex - 1; i >= 0; i--)
      {
        if (_Values[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
          !_Values[i].Private)
        {
          return true;
        }
      }
      return false;
    }

    public ITemplateContext ParentContext
    {
      get
      {
        return _ParentContext;
      }
    }

    /// <summary>
    /// Parsing happens at most once per handler. A stored parse failure is rethrown, and an
    /// unsupported extension becomes a redirect to HttpHandler.NotFound. Watch templates run before
    /// Initialize, so values set during initialization and the main run are already logged.
    /// Everything runs in one scope, so values set while serving are hidden again on return. The
    /// result is the root template's Http writer.
    /// </summary>
    public HttpWriter ProcessRequest()
    {
      HttpWriter http;
      _HttpHandler.ParseTemplate();
      if (_HttpHandler.ParseException == null)
      {
        if (_HttpHandler.SupportsExtension(Path.GetExtension(ResourcePathAndName)))
        {
          RootTemplateProperties properties = null;
          using (TemplateContextScope scope = BeginScope())
          {
            foreach (Template template in _HttpHandler.Template.WatchTemplates)
            {
              AddWatch((string)((WatchProperties)template.Interpreter.Execute(template, this)).Identifier);
            }
            Initialize(_HttpHandler, scope);
            if (_HttpHandler.FrameTitle != null)
            {
              // Evaluated after Initialize, so the title can use values set there; the text goes
              // into the request's Items.
              _HttpContext.Items["FrameTitle"] = ScriptInterpreter.Evaluate(_HttpHandler.FrameTitle, this).AsString();
            }
            // LeaveMethod sits in finally, so enter and leave log calls stay paired even when the
            // template throws.
            Log.EnterMethod((_HttpHandler.Description ?? _HttpHandler.FileName) + " Template");
            try
            {
              properties = (RootTemplateProperties)_HttpHandler.Template.Interpreter.Execute(_HttpHandler.Template, this);
            }
            finally
            {
              Log.LeaveMethod((_HttpHandler.Description ?? _HttpHandler.FileName) + " Template");
            }
            http = properties.Http;
          }
        }
        else
        {
          throw new HttpRedirectException(HttpHandler.NotFound);
        }
      }
      else
      {
        throw _HttpHandler.ParseException;
      }
      return http;
    }

    public NameValueCollection QueryString
    {
      set
      {
        _QueryString = value;
      }
    }

    public string ResourcePathAndName
    {
      get
      {
        return _ResourcePathAndName;
      }
      set
      {
        _ResourcePathAndName = value;
      }
    }

    /// <summary>
    /// Writes at the scope index, reusing a slot left by an ended scope if there is one, then
    /// advances the index. Example: with 5 entries and the index at 3, slot 3 is overwritten and
    /// the index becomes 4, while slot 4 stays hidden.
    /// </summary>
    internal void SetValue(TemplateContextValue value)
    {
      if (_Values.Count > _ScopeStartIndex)
      {
        _Values[_ScopeStartIndex] = value;
      }
      else
      {
        _Values.Add(value);
      }
      _ScopeStartIndex++;
      if (!value.Private && _Watches.Count > 0)
      {
        // For a watched name, a script is built from the name, evaluated in this context and
        // logged. The index was advanced first, so the new entry is already visible to that
        // evaluation.
        if (_Watches.FindIndex(delegate(string s) { return s.Equals(value.Name, StringComparison.OrdinalIgnoreCase); }) != -1)
        {
          string message = ScriptInterpreter.Evaluate((Script)("{'" + value.Name + " = ', %%" + value.Name + "}"), this).AsString();
          Log.Message(message);
        }
      }
    }

    public TemplateStack Stack
    {
      get
      {
        return _Stack;
      }
    }

    /// <summary>
    /// A new Url is built on each read from the current path and query string.
    /// </summary>
    public Url Url
    {
      get
      {
        return new Url(_ResourcePathAndName, _QueryString);
      }
    }

    public User User
    {
      get
      {
        return _User;
      }
      set
      {
        _User = value;
      }
    }

    public UserException UserException
    {
      get
      {
        return _UserException;
      }
      set
      {
        _UserException = value;
      }
    }
  }

  /// <summary>
  /// Each instance is one list entry pairing an object with its UTC expiry; all bookkeeping is
  /// static and shared across the process. Lists are appended at the end, so index 0 holds the
  /// oldest entry.
  /// </summary>
  public struct LongLivedObjectManager
  {
    private static List<LongLivedObjectManager> __SmallObjects;
    private static List<LongLivedObjectManager> __LargeObjects;
    private static List<LongLivedObjectManager> __VeryLargeObjects;
    /// <summary>
    /// Scales all three caps: Small holds 100 times this value, Large holds it, and VeryLarge holds
    /// a tenth of it. A value of 1000 gives 100000, 1000 and 100.
    /// </summary>
    private static int __MaximumQueueSize;
    private static global::System.Threading.Timer __PurgeTimer;
    /// <summary>
    /// While set, Add returns null and stores nothing; it is set for the length of each Add and of
    /// PurgeAll.
    /// </summary>
    private static bool __SuppressAdd;
    private static object __Lock = new object();

    private ILongLivedObject _Object;
    private DateTime _ExpiresAt;

    private LongLivedObjectManager(ILongLivedObject @object, DateTime expiresAt)
    {
      _Object = @object;
      _ExpiresAt = expiresAt;
    }

    /// <summary>
    /// Lifetimes shrink with size: 30 minutes for Small, 20 for Large, and 10 for VeryLarge and any
    /// other value.
    /// </summary>
    public static object Add(ILongLivedObject @object, ObjectSize size)
    {
      double expirationMinutes;
      switch (size)
      {
        case ObjectSize.Small:
          expirationMinutes = 30;
          break;
        case ObjectSize.Large:
          expirationMinutes = 20;
          break;
        case ObjectSize.VeryLarge:
          expirationMinutes = 10;
            break;
          default:
              expirationMinutes = 10;
              break;
      }
      return Add(@object, size, expirationMinutes);
    }

    /// <summary>
    /// Runs under the lock. Monitor locks let the same thread enter again, so an Add reached from a
    /// Purge call on this thread would pass the lock; __SuppressAdd makes that call return null.
    /// When a list is at its cap, the oldest entry's Purge is called before appending, and that
    /// entry leaves the list only if its Purge removes it. For a size outside the three named ones,
    /// nothing is stored.
    /// </summary>
    public static object Add(ILongLivedObject @object, ObjectSize size, double expirationMinutes)
    {
      lock (__Lock)
      {
        if (__SuppressAdd)
        {
          return null;
        }
        __SuppressAdd = true;
        switch (size)
        {
          case ObjectSize.Small:
            if (__SmallObjects.Count >= __MaximumQueueSize * 100)
            {
              ILongLivedObject oldest = __SmallObjects[0]._Object;
              oldest.Purge();
              __Watch(oldest, "(Purged)");
            }
            __SmallObjects.Add(new LongLivedObjectManager(@object, DateTime.UtcNow.AddMinutes(expirationMinutes)));
            break;
          case ObjectSize.Large:
            if (__LargeObjects.Count >= __MaximumQueueSize)
            {
              ILongLivedObject oldest = __LargeObjects[0]._Object;
              oldest.Purge();
              __Watch(oldest, "(Purged)");
            }
            __LargeObjects.Add(new LongLivedObjectManager(@object, DateTime.UtcNow.AddMinutes(expirationMinutes)));
            break;
          case ObjectSize.VeryLarge:
            if (__VeryLargeObjects.Count >= __MaximumQueueSize / 10)
            {
              ILongLivedObject oldest = __VeryLargeObjects[0]._Object;
              oldest.Purge();
              __Watch(oldest, "(Purged)");
            }
            __VeryLargeObjects.Add(new LongLivedObjectManager(@object, DateTime.UtcNow.AddMinutes(expirationMinutes)));
            break;
        }
        __SuppressAdd = false;
      }
      // The object passed in is returned, so callers can use the call inline; null means the add
      // was suppressed.
      __Watch(@object, size.ToString());
      return @object;
    }

    public static int GetCount(ObjectSize size)
    {
      lock (__Lock)
      {
        switch (size)
        {
          case ObjectSize.Small:
            return __SmallObjects.Count;
          case ObjectSize.Large:
            return __LargeObjects.Count;
          case ObjectSize.VeryLarge:
            return __VeryLargeObjects.Count;
          default:
            // Sizes outside the three named ones throw.
            throw new InvalidOperationException();
        }
      }
    }

    /// <summary>
    /// Creates the lists and starts a timer that calls Purge every five minutes, beginning five
    /// minutes after start; the other members assume this has run. A non-empty CacheSize value in
    /// appSettings replaces the default of 1000 and must parse as an integer.
    /// </summary>
    [InvokeDuringInitialization]
    private static void __Initialize()
    {
      lock (__Lock)
      {
        __SmallObjects = new List<LongLivedObjectManager>();
        __LargeObjects = new List<LongLivedObjectManager>();
        __VeryLargeObjects = new List<LongLivedObjectManager>();
        __PurgeTimer = new global::System.Threading.Timer(Purge, null, new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
        __MaximumQueueSize = 1000;
        if (HttpContext.Current != null)
        {
          NameValueCollection settings = (NameValueCollection)HttpContext.Current.GetSection("appSettings");
          if (settings != null)
          {
            string cacheSize = settings["CacheSize"];
            if (!String.IsNullOrEmpty(cacheSize))
            {
              __MaximumQueueSize = Convert.ToInt32(cacheSize);
            }
          }
        }
      }
    }

    /// <summary>
    /// Purges from the head while the head's expiry is earlier than expiresBefore. Only the head is
    /// checked, so an unexpired head holds back entries behind it. The lock covers only reading the
    /// head, and the object's Purge runs outside it. The loop advances only when that Purge takes
    /// the head out of the list, as Remove does.
    /// </summary>
    private static void __Purge(List<LongLivedObjectManager> objects, DateTime expiresBefore)
    {
      while (true)
      {
        ILongLivedObject @object;
        lock (__Lock)
        {
          if (objects.Count > 0 && objects[0]._ExpiresAt < expiresBefore)
          {
            @object = objects[0]._Object;
          }
          else
          {
            return;
          }
        }
        @object.Purge();
        __Watch(@object, "(Purged)");
      }
    }

    /// <summary>
    /// Timer callback; state is unused, and each list is checked against the current UTC time.
    /// </summary>
    public static void Purge(object state)
    {
      __Purge(__SmallObjects, DateTime.UtcNow);
      __Purge(__LargeObjects, DateTime.UtcNow);
      __Purge(__VeryLargeObjects, DateTime.UtcNow);
    }

    /// <summary>
    /// Add is blocked while this runs. As in Purge, only entries already past their expiry are
    /// purged.
    /// </summary>
    public static void PurgeAll()
    {
      lock (__Lock)
      {
        __SuppressAdd = true;
      }
      __Purge(__SmallObjects, DateTime.UtcNow);
      __Purge(__LargeObjects, DateTime.UtcNow);
      __Purge(__VeryLargeObjects, DateTime.UtcNow);
      lock (__Lock)
      {
        __SuppressAdd = false;
      }
    }

    /// <summary>
    /// Checks list heads first (VeryLarge, then Large, then Small), because purges remove from the
    /// head; then it scans the rest of each requested list from index 1. Objects match by
    /// reference, and only the first match is removed. The object is returned whether or not it was
    /// found.
    /// </summary>
    public static object Remove(ILongLivedObject @object, params ObjectSize[] sizes)
    {
      int index;
      lock (__Lock)
      {
        if (Array.IndexOf(sizes, ObjectSize.VeryLarge) != -1 && __VeryLargeObjects.Count > 0 && __VeryLargeObjects[0]._Object == @object)
        {
          __VeryLargeObjects.RemoveAt(0);
          return @object;
        }
        else if (Array.IndexOf(sizes, ObjectSize.Large) != -1 && __LargeObjects.Count > 0 && __LargeObjects[0]._Object == @object)
        {
          __LargeObjects.RemoveAt(0);
          return @object;
        }
        else if (Array.IndexOf(sizes, ObjectSize.Small) != -1 && __SmallObjects.Count > 0 && __SmallObjects[0]._Object == @object)
        {
          __SmallObjects.RemoveAt(0);
          return @object;
        }
        else if (Array.IndexOf(sizes, ObjectSize.VeryLarge) != -1)
        {
          for (index = 1; index < __VeryLargeObjects.Count; index++)
          {
            if (__VeryLargeObjects[index]._Object == @object)
            {
              __VeryLargeObjects.RemoveAt(index);
              return @object;
            }
          }
        }
        if (Array.IndexOf(sizes, ObjectSize.Large) != -1)
        {
          for (index = 1; index < __LargeObjects.Count; index++)
          {
            if (__LargeObjects[index]._Object == @object)
            {
              __LargeObjects.RemoveAt(index);
              return @object;
            }
          }
        }
        if (Array.IndexOf(sizes, ObjectSize.Small) != -1)
        {
          for (index = 1; index < __SmallObjects.Count; index++)
          {
            if (__SmallObjects[index]._Object == @object)
            {
              __SmallObjects.RemoveAt(index);
              return @object;
            }
          }
        }
      }
      return @object;
    }

    /// <summary>
    /// Objects whose GetName returns null are not logged.
    /// </summary>
    private static void __Watch(ILongLivedObject @object, string value)
    {
      string tag = @object.GetName();
      if (tag != null)
      {
        Log.Watch(tag, value);
      }
    }

  }
}
