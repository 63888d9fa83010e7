/*
 * Turns script text into compiled instructions, lazily and under a per-object lock.
 * ParseAndCompile first tries a process-wide cache keyed by source and comma mode. On a miss it
 * rewrites plain text into a brace list, parses that into a NamedList, compiles it for the
 * script's user and caches the result. Scripts that have a user skip the cache. Cache keys are
 * also registered with LongLivedObjectManager, and their Purge hook removes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dralenex.System._Script;
using Dralenex.System._Script.Rules;

namespace Dralenex.System
{
  public sealed class Script
  {
    /// <summary>
    /// Cache key that matches when both the source text and the comma mode are equal; the hash is
    /// computed once in the constructor.
    /// </summary>
    class CachedScript : ILongLivedObject
    {
      private string _Source;
      private bool _ParseCommas;  
      private int _HashCode;

      public CachedScript(string source, bool parseCommas)
      {
        _Source = source;
        _ParseCommas = parseCommas;

        _HashCode = 17;
        _HashCode = 37 * _HashCode + _Source.GetHashCode();
        _HashCode = 37 * _HashCode + _ParseCommas.GetHashCode();
      }

      public override bool Equals(object o)
      {
        if (o != null && o.GetType() == typeof(CachedScript))
          return Equals((CachedScript)o);

        return base.Equals(o);
      }

      public bool Equals(CachedScript cachedScript)
      {
        if (_Source != cachedScript._Source)
          return false;

        if (_ParseCommas != cachedScript._ParseCommas)
          return false;

        return true;
      }

      public override int GetHashCode()
      {
        return _HashCode;
      }

      public string GetName()
      {
        return null;
      }

      public void Purge()
      {
        __PurgeCachedScript(this);
      }
    }

    private static object __CacheLock = new object();
    /// <summary>
    /// Maps source and mode to the parsed list, the instruction list and the brace-form text;
    /// guarded by __CacheLock, which ParseAndCompile takes while already holding the script's own
    /// _Lock.
    /// </summary>
    private static Dictionary<CachedScript, Tuple<NamedList, List<object>, string>> __Cache;

    private string _Source;
    private NamedList _NamedList;
    private User _User;
    private bool _ParseCommas;
    private string _Name;
    private List<object> _Instructions;

    /// <summary>
    /// _SingleQuoted stays the trimmed source; _DoubleQuoted is the brace form, filled in by
    /// parsing or from the cache.
    /// </summary>
    private string _SingleQuoted;
    private string _DoubleQuoted;

    public Script(string source, bool parseCommas) :
      this(source, null, parseCommas)
    {}

    private object _Lock = new object();

    /// <summary>
    /// The source must be non-null because it is trimmed here, so leading and trailing whitespace
    /// is never part of the script.
    /// </summary>
    public Script(string source, User user, bool parseCommas)
    {
      _Source = source.Trim();
      _User = user;
      _ParseCommas = parseCommas;

      _SingleQuoted = _Source;
    }

    /// <summary>
    /// Starts from a list that is already parsed, so ParseAndCompile only compiles it and takes the
    /// name from it.
    /// </summary>
    internal Script(string source, NamedList namedList) :
      this(source, null, false)
    {
      _NamedList = namedList;

      _SingleQuoted = _Source;
      _DoubleQuoted = _Source;
    }

    /// <summary>
    /// Supplying instructions marks the script as compiled, so ParseAndCompile returns at once and
    /// Name returns the given name unchanged.
    /// </summary>
    internal Script(string source, string name, List<object> instructions) :
      this(source, null, false)
    {
      _Name = name;
      _Instructions = instructions;

      _SingleQuoted = _Source;
      _DoubleQuoted = _Source;
    }
 
    // Function to convert a string to a script
    public static implicit operator Script(string s)
    {
      return new Script(s, true);
    }

    public bool Compiled
    {
      get
      {
        lock(_Lock)
          return _Instructions != null;
      }
    }

    public bool ContainsIdentifiers
    {
      get
      {
        foreach (string identifier in Identifiers)
          return true;

        return false;
      }
    }

    public bool ContainsLocalIdentifiers
    {
      get
      {
        foreach (string identifier in Identifiers)
        {
          if (!identifier.StartsWith("@"))
            return true;
        }

        return false;
      }
    }

    public IEnumerable<string> Identifiers
    {
      get
      {
        ParseAndCompile();
        // Instructions form a flat list in which an identifier opcode is followed by its name; i++
        // steps onto that operand so it is yielded and not read as an opcode.
        for (int i = 0; i < _Instructions.Count; i++)
        {
          if (_Instructions[i] is Op)
          {
            if ((Op)_Instructions[i] == Op.Identifier ||
                (Op)_Instructions[i] == Op.QuotedIdentifier ||
                (Op)_Instructions[i] == Op.DoubleQuotedIdentifier ||
                (Op)_Instructions[i] == Op.UserIdentifier ||
                (Op)_Instructions[i] == Op.UserQuotedIdentifier ||
                (Op)_Instructions[i] == Op.UserDoubleQuotedIdentifier)
            {
              i++;
              yield return (string)_Instructions[i];
            }
          }
        }
      }
    }

    [InvokeDuringInitialization]
    static void __Initialize()
    {
      lock(__CacheLock)
        __Cache = new Dictionary<CachedScript, Tuple<NamedList, List<object>, string>>();
    }

    internal List<object> Instructions
    {
      get
      {
        ParseAndCompile();
        return _Instructions;
      }
    }

    public string Name
    {
      get
      {
        ParseAndCompile();
        return _Name;
      }
    }

    public void ParseAndCompile()
    {
      CachedScript cachedScript = null;

      lock (_Lock)
      {
        if (_Instructions != null)
          return;

        if (_NamedList != null)
          _Name = _NamedList.Name;

        // Only scripts without a user use the cache, since compilation takes the user as input.
        if (_User == null)
        {
          cachedScript = new CachedScript(_Source, _ParseCommas);
          lock (__CacheLock)
          {
            // When the request asks for a refresh, the entry is dropped, the script is recompiled
            // and the result is stored again below.
            if (HttpRequestStatic.RefreshCache)
              __Cache.Remove(cachedScript);
            else
            {
              Tuple<NamedList, List<object>, string> cachedList;
              if (__Cache.TryGetValue(cachedScript, out cachedList))
              {
                _NamedList = cachedList.Item1;
                _Instructions = cachedList.Item2;
                _DoubleQuoted = cachedList.Item3;

                return;
              }
            }
          }
        }

        if (_NamedList == null)
        {
          string source;
          // Empty source becomes an empty list, and text that already starts with a brace is used
          // as script as is; any other text is rewritten into a brace list of values.
          if (_Source.Length == 0)
            source = "{}";
          else if (_Source[0] == '{')
            source = _Source;
          else if (_ParseCommas)
          {
            // Comma mode splits on commas, and a backtick keeps the next character: "a,b`,c" gives
            // the values a and "b,c", so the source becomes {'a', 'b,c'}.
            List<string> values = new List<string>();
            StringBuilder value = new StringBuilder();
            int state = 0;
            foreach (char c in _Source)
            {
              switch (state)
              {
                case 0: // Non-Quoted
                  if (c == ',')
                  {
                    values.Add(value.ToString());
                    value = new StringBuilder();
                  }
                  else if (c == '`')
                    state = 1;
                  else
                    value.Append(c);

                  break;
                case 1: // Accent
                  // A backtick before any character other than a comma stays in the value. A
                  // backtick before @ at the very start adds a space instead, so "`@x" becomes "
                  // @x", which does not start with @ and so ends up as the single-quoted literal
                  // '@x' after trimming.
                  if (value.Length != 0 || c != '@')
                  {
                    if (c != ',')
                      value.Append('`');
                  }
                  else
                    value.Append(' '); // Trimmed below; the value no longer starts with '@'.

                  value.Append(c);
                  state = 0;

                  break;
              }
            }
            values.Add(value.ToString());

            for (int i = 0; i < values.Count; i++)
            {
              // Values that start with @ are double-quoted and the rest single-quoted; each is
              // trimmed and has its own quote character doubled, so "it's" gives 'it''s'.
              if (values[i].StartsWith("@"))
                values[i] = "\"" + values[i].Trim().Replace("\"", "\"\"") + "\"";
              else
                values[i] = "'" + values[i].Trim().Replace("'", "''") + "'";
            }

            source = "{" + string.Join(", ", values.ToArray()) + "}"; 
          }
          else
          {
            // Without comma mode, text outside tilde pairs is a single-quoted literal and text
            // between tildes is raw script, all joined as a String: "Hello ~Name~!" gives {'Hello
            // ', Name, '!'} as String.
            List<string> values = new List<string>();
            int state = 0;
            StringBuilder value = new StringBuilder();

            foreach (char c in _Source)
            {
              switch (state)
              {
                case 0: // Non-Tilde
                  if (c == '~')
                  {
                    if (value.Length > 0)
                      values.Add("'" + value.ToString() + "'");

                    value = new StringBuilder();
                    state = 1;
                  }
                  else
                  {
                    // Apostrophes in literal text are doubled so they stay inside the single
                    // quotes.
                    if (c == '\'')
                      value.Append('\'');

                    value.Append(c);
                  }

                  break;
                case 1: // Tilde
                  if (c == '~')
                  {
                    if (value.Length > 0)
                      values.Add(value.ToString());
                    else
                      values.Add("'~'");

                    value = new StringBuilder();
                    state = 0;
                  }
                  else
                    value.Append(c);

                  break;
              }
            }

            // Trailing text is flushed according to the state: as a literal if it is outside
            // tildes, raw if a tilde was left open.
            if (value.Length > 0)
            {
              if (state == 0)
                values.Add("'" + value.ToString() + "'");
              else
                values.Add(value.ToString());
            }

            source = "{" + string.Join(", ", values.ToArray()) + "} as String";
          }

          // The brace form is prefixed with "Script " so the parser reads it as a named list; the
          // first such list gives this script its list and name.
          _NamedList = new NamedList(ScriptParser.Parse("Script " + source).NamedLists.FirstChild);
          _Name = _NamedList.Name;
          _DoubleQuoted = source;
        }

        _Instructions = ScriptCompiler.Compile(_NamedList.List, _User);

        if (cachedScript != null)
        {
          lock (__CacheLock)
          {
            // Another thread may have cached the same source in the meantime, so the first entry
            // is kept; the key is registered with LongLivedObjectManager, and the object it
            // returns is stored as the key.
            if (!__Cache.ContainsKey(cachedScript))
              __Cache.Add((CachedScript)LongLivedObjectManager.Add(cachedScript, ObjectSize.Small), Tuple.Create(_NamedList, _Instructions, _DoubleQuoted));
          }
        }
      }
    }

    /// <summary>
    /// Reached through CachedScript.Purge; removes the key from the long-lived registry and from
    /// the cache together.
    /// </summary>
    private static void __PurgeCachedScript(CachedScript cachedScript)
    {
      lock (__CacheLock)
        __Cache.Remove((CachedScript)LongLivedObjectManager.Remove(cachedScript, new ObjectSize[1]));
    }

    public string Quote()
    {
      return Quote(false);
    }

    /// <summary>
    /// Single quoting needs no compilation and returns the trimmed source. Double quoting compiles
    /// first and returns the brace-form text, or the trimmed source for scripts built from a list
    /// or from instructions.
    /// </summary>
    public string Quote(bool doubleQuote)
    {
      if (doubleQuote)
        ParseAndCompile();

      return doubleQuote ? _DoubleQuoted : _SingleQuoted;
    }

    public IEnumerable<string> ReservedIdentifiers
    {
      get
      {
        ParseAndCompile();
        // Uses the same operand stepping as Identifiers, but here the operand is a
        // ReservedIdentifier, and its Identifier text is what gets yielded.
        for (int i = 0; i < _Instructions.Count; i++)
        {
          if (_Instructions[i] is Op)
          {
            if ((Op)_Instructions[i] == Op.ReservedIdentifier ||
                (Op)_Instructions[i] == Op.QuotedReservedIdentifier ||
                (Op)_Instructions[i] == Op.DoubleQuotedReservedIdentifier)
            {
              i++;
              yield return ((ReservedIdentifier)_Instructions[i]).Identifier;
            }
          }
        }
      }
    }

    public override string ToString()
    {
      return Quote();
    }

    public User User
    {
      get { return _User;  }
      // Setting a user after compilation changes nothing, because ParseAndCompile returns early
      // once instructions exist.
      set { _User = value; }
    }
  }
}
