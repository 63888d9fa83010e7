/*
 * Provides the base class for template properties. It supplies lazily created extra attributes,
 * collects exception context from fields by reflection, and writes the template's attribute values
 * as XML trace attributes. Nested PostSharp aspects intercept reads of marked fields. On the first
 * read they validate the value, through an override of Check or through compiled script
 * constraints, and throw a DralenexException on failure, unless a prototype exception is recorded
 * for that field. The file also declares the property classes for the Script, Watch, Trace and
 * Check templates. Check's interpreter resolves an identifier and runs a chain of rules, keeping
 * the first failure and its message.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Collections.Specialized;
using PostSharp.Aspects;
using PostSharp.Reflection;
using System.Configuration;

namespace Dralenex.System {

  /// <summary>
  /// Subclass fields act as template attributes, and the reflection below reads them from the
  /// runtime type rather than from this class.
  /// </summary>
  public class TemplateProperties : IDralenexExceptionContext, ITraceable {

    private Template                                             _Template;
    private Configuration                                        _Configuration;
    private Dictionary<string, object>                           _AnyAttributes;
    private Dictionary<FieldInfo, Exception>                     _PrototypeExceptions;
    private bool                                                 _Trace;

    /// <summary>
    /// Created on first access, so the getter never returns null.
    /// </summary>
    public Dictionary<string, object> AnyAttributes {
      get { 
        if (_AnyAttributes == null) {
          _AnyAttributes = new Dictionary<string, object>();
        }
        return _AnyAttributes;
      }
    }

    /// <summary>
    /// Prefixes each key with the template name.
    /// </summary>
    public NameValueCollection GetExceptionContext() {
      return GetExceptionContext(true);
    }

    /// <summary>
    /// Walks from the runtime type up through each base type, reading only the fields declared at
    /// each level so that none is visited twice. Public fields are taken as named. Private fields
    /// are taken only when wrapped in angle brackets, and their first and last characters are
    /// dropped, so "&lt;Limit&gt;" becomes "Limit". With includeTemplateName the key becomes the
    /// template's Name, then ": ", then the field name.
    /// </summary>
    public NameValueCollection GetExceptionContext(bool includeTemplateName) {
      var context = new NameValueCollection();
      var type = GetType();
      while (type != null) {
        foreach (var fieldInfo in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
          if (fieldInfo.IsPublic || (fieldInfo.Name.StartsWith("<") && fieldInfo.Name.EndsWith(">"))) {
            var name = (includeTemplateName ? _Template.Name + ": " : "") + fieldInfo.Name.Substring(fieldInfo.IsPrivate ? 1 : 0, fieldInfo.Name.Length - (fieldInfo.IsPrivate ? 2 : 0));
            var obj = fieldInfo.GetValue(this);
            // Skips nulls and any value whose ToString equals its type name, as happens for types
            // using the default object ToString. NameValueCollection.Add keeps both values when
            // two levels yield the same key.
            if (obj != null && obj.ToString() != obj.GetType().ToString()) {
              context.Add(name, obj.ToString());
            }
          }
        }
        type = type.BaseType;
      }
      return context;
    }

    /// <summary>
    /// Empty hook for subclasses; the base class does nothing here.
    /// </summary>
    public virtual void Initialize(Template template, ITemplateContext context) {
    }

    public bool Trace {
      get {
        return _Trace;
      }
    }

    /// <summary>
    /// With a null name no element is opened, so the attributes land on whatever element the writer
    /// currently has open.
    /// </summary>
    public virtual void WriteTrace(XmlTextWriter xml, string name) {
      if (name != null) {
        xml.WriteStartElement(name);
      }
      WriteTraceAttributes(xml);
      if (name != null) {
        xml.WriteEndElement();
      }
    }

    /// <summary>
    /// Each attribute name is looked up first as a public field, then as a public property of the
    /// runtime type. Names matching neither, and null values, are omitted. The quoted script form
    /// is tried first, and plain ToString is written if quoting throws.
    /// </summary>
    public virtual void WriteTraceAttributes(XmlTextWriter xml) {
      foreach (var attributeName in _Template.AttributeNames) {
        object value = null;
        var f = GetType().GetField(attributeName);
        if (f != null) {
          value = f.GetValue(this);
        }
        else {
          var p = GetType().GetProperty(attributeName);
          if (p != null) {
            value = p.GetValue(this, null);
          }
        }
        if (value != null) {
          try {
            xml.WriteAttributeString(attributeName, new ScriptValue(value).Quote());
          }
          catch {
            xml.WriteAttributeString(attributeName, value.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Groups the aspects that validate attribute fields when those fields are read.
    /// </summary>
    public class Checked {

      #region " CheckAttribute "

      [AttributeUsage(AttributeTargets.Field)]
      [Serializable]
      public class CheckAttribute : LocationInterceptionAspect, IInstanceScopedAspect {

        [NonSerialized]
        private string                                     _Name;
        [NonSerialized]
        private FieldInfo                                  _FieldInfo;

        /// <summary>
        /// Set after the first successful check. Later reads skip validation, so a value changed
        /// after that first read is not checked again.
        /// </summary>
        private bool                                       _Checked;

        public AttributeScopes                             Scope;

        /// <summary>
        /// The base check accepts any value; subclasses override it and Message together.
        /// </summary>
        public virtual bool Check(TemplateProperties properties, object value) {
          return true;
        }

        public object CreateInstance(AdviceArgs aspectArgs) {
          return MemberwiseClone();
        }

        public virtual string Message(string name, object value) {
          return name + " is invalid.";
        }

        /// <summary>
        /// A recorded prototype exception for this field is thrown. A recorded null entry skips
        /// validation entirely. Only when no entry exists is the value validated, and only once. In
        /// every case that does not throw, the stored value is then returned.
        /// </summary>
        public override void OnGetValue(LocationInterceptionArgs args) {
          Exception exception;
          var properties = (TemplateProperties)args.Instance;
          if (properties._PrototypeExceptions != null && properties._PrototypeExceptions.TryGetValue(_FieldInfo, out exception)) {
            if (exception != null) {
              throw exception;
            }
          }
          else {
            if (!_Checked) {
              if (!Check(properties, args.GetCurrentValue())) {
                // The exception carries the attribute name and its current value, with null shown
                // as "{null}".
                throw new DralenexException("an invalid template attribute", Message(_Name, args.GetCurrentValue()), properties._Template, new DralenexExceptionContext("Attribute", _Name), new DralenexExceptionContext("Value", (args.GetCurrentValue() ?? "{null}").ToString()));
              }
              _Checked = true;
            }
          }
          args.ProceedGetValue();
        }        

        public override void RuntimeInitialize(LocationInfo locationInfo) {
          base.RuntimeInitialize(locationInfo);
          // Drops the first and last characters of the location name, so a field "<Limit>" is
          // reported as "Limit", matching the keys built in GetExceptionContext.
          _Name = locationInfo.Name.Substring(1, locationInfo.Name.Length - 2);
          _FieldInfo = locationInfo.FieldInfo;
        }

        public void RuntimeInitializeInstance() {
        }
      }
      
      #endregion

      #region " DataSourceExistsAttribute "

      [Serializable]
      public sealed class DataSourceExistsAttribute : CheckAttribute {
        /// <summary>
        /// Non-string values fail. A string passes only when the configuration's DataSources
        /// returns a non-null entry for it.
        /// </summary>
        public override bool Check(TemplateProperties properties, object value) {
          if (!(value is string)) {
            return false;
          }
          return properties._Configuration.DataSources[(string)value] != null;
        }

        public override string Message(string name, object value) {
          // Names the offending value when it is a string, otherwise falls back to the attribute
          // name.
          if (value is string) {
            return "'" + (string)value + "' is not a valid data source.";
          }
          else {
            return name + " is not a valid data source.";
          }
        }
      }

      #endregion

      #region " NotNullAttribute "

      [Serializable]
      public sealed class NotNullAttribute : CheckAttribute {
        public override bool Check(TemplateProperties properties, object value) {
          // Null fails; any other value, including an empty string, passes.
          return value != null;
        }

        public override string Message(string name, object value) {
          return name + " is required.";
        }
      }

      #endregion

      #region " ScriptsAttribute "

      [AttributeUsage(AttributeTargets.Field)]
      [Serializable]
      public sealed class ScriptsAttribute : LocationInterceptionAspect, IInstanceScopedAspect {

        [NonSerialized]
        private List<ScriptClosure>                        _ScriptClosures;
        [NonSerialized]
        private string                                     _Name;
        [NonSerialized]
        private FieldInfo                                  _FieldInfo;

        private bool                                       _Checked;

        /// <summary>
        /// Each entry is a constraint expression in which "$" stands for the field's value and
        /// which must evaluate to true.
        /// </summary>
        public readonly string[]                           Scripts;

        public ScriptsAttribute(params string[] scripts) {
          Scripts = scripts;
        }

        public object CreateInstance(AdviceArgs aspectArgs) {
          return MemberwiseClone();
        }

        public override void OnGetValue(LocationInterceptionArgs args) {
          Exception exception;
          var properties = (TemplateProperties)args.Instance;
          if (properties._PrototypeExceptions != null && properties._PrototypeExceptions.TryGetValue(_FieldInfo, out exception)) {
            if (exception != null) {
              throw exception;
            }
          }
          else {
            if (!_Checked) {
              // Every closure must return true; the first one that returns false throws, quoting
              // its own source as the message.
              foreach (var scriptClosure in _ScriptClosures) {
                // The field's current value is passed as the single parameter that the closure was
                // prepared with.
                if (!scriptClosure._Execute<bool>(new ScriptClosureParameterValues(args.GetCurrentValue()))) {
                  throw new DralenexException("an invalid template attribute", "The following constraint was violated: " + scriptClosure.Quote(true), properties._Template, new DralenexExceptionContext("Attribute", _Name), new DralenexExceptionContext("Value", (args.GetCurrentValue() ?? "{null}").ToString()));
                }
              }
              _Checked = true;
            }
          }
          args.ProceedGetValue();
        }        

        public override void RuntimeInitialize(LocationInfo locationInfo) {
          base.RuntimeInitialize(locationInfo);
          _ScriptClosures = new List<ScriptClosure>();
          _Name = locationInfo.Name.Substring(1, locationInfo.Name.Length - 2);
          _FieldInfo = locationInfo.FieldInfo;
          foreach (var script in Scripts) {
            // For a field "<Limit>" and a script "$ > 0", the closure source is "{Limit > 0}",
            // prepared with one parameter named Limit of the field's declared type.
            var scriptClosure = new ScriptClosure((Script)("{" + script.Replace("$", _Name) + "}"));
            scriptClosure.Prepare(new string[] { _Name }, new ScriptType[] { locationInfo.FieldInfo.FieldType });
            _ScriptClosures.Add(scriptClosure);
          }
        }

        public void RuntimeInitializeInstance() {
        }
      }
      
      #endregion
      
    }
  }

  /// <summary>
  /// Lists the property types allowed as children. Because it is not inherited, a subclass must
  /// declare its own list.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class TemplateChildrenAttribute : Attribute {
    public readonly Type[]                                   Types;
    public TemplateChildrenAttribute(params Type[] types) {
      Types = types;
    }
  }
  
  /// <summary>
  /// Evaluate and the inner text are read by the data template interpreter; no logic lives here.
  /// </summary>
  [Template("System/Script", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateDocumentation("Defines one or more named scripts.")] 
  public class ScriptProperties : TemplateProperties {
    [OptionalTemplateAttribute]
    public bool                                              Evaluate;
    [TemplateInnerText]
    public string                                            Value;
  }

  [Template("System/Watch")]
  [TemplateDocumentation("Outputs the value of an identifier when it changes.")]
  public class WatchProperties : TemplateProperties {

    [RequiredTemplate]
    [TemplateDocumentation("A string value that specifies the identifier to watch.")]
    public Identifier                                        Identifier;

    /// <summary>
    /// Returns the properties unchanged; only the declared Identifier is supplied.
    /// </summary>
    public sealed class Interpreter : TemplateInterpreter<WatchProperties> {
      public override WatchProperties Execute(Template template, WatchProperties watch, ITemplateContext context) {
        return watch;
      } 
    }
  }

  [Template("System/Trace")] 
  [TemplateDocumentation("Outputs trace a message.")]
  public class TraceProperties : TemplateProperties { 

    [RequiredTemplate]
    [TemplateDocumentation("A string value that specifies the message to display.")]
    public string                                            Message;
    [OptionalTemplate] 
    [TemplateDocumentation("A string value that specifies the color of the message.")]
    public string                                            Color;

    public sealed class Interpreter : TemplateInterpreter<TraceProperties> {
      public override TraceProperties Execute(Template template, TraceProperties trace, ITemplateContext context) {
        // Without Color the message is logged plainly; otherwise the name is converted with
        // Color.FromName, for example "Red".
        if (trace.Color == null) {
          Log.Message(trace.Message);
        }
        else {
          Log.Message(trace.Message, global::System.Drawing.Color.FromName(trace.Color));
        }
        return trace;
      } 
    }
  }

  [Template("System/Check")]
  [TemplateDocumentation("Checks that an identifier meets certain conditions.")]
  public class CheckProperties : TemplateProperties { 

    [RequiredTemplate]
    [TemplateDocumentation("An identifier to check.")]
    public Identifier                                        Identifier;
    [OptionalTemplate]
    [TemplateDocumentation("A numeric value that specifies the list index to check.")]
    public int?                                              Index;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that describes the identifier being checked.")]
    public string                                            Description;
    [OptionalTemplate]
    [TemplateDocumentation("A true/false value that indicates whether the identifier must have a value.")]
    public bool                                              Required;
    [OptionalTemplate]
    [TemplateDocumentation("A true/false value that indicates whether the identifier cannot have a value.")]
    public bool                                              Prohibited;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that specifies the required type of the identifier. Valid values are 'String', 'Number', 'Date', and 'Boolean'. The Check template fails if the value of the identifier cannot be converted to the specified type.")]
    public string                                            Type;
    [OptionalTemplate]
    [TemplateDocumentation("A list that specifies valid values. The Check template fails if the value of the identifier is not equal to one of the values.")]
    public ScriptValue                                       Values;
    [OptionalTemplate]
    [TemplateDocumentation("A list that specifies invalid values. The Check template fails if the value of the identifier is equal to one of the values.")]
    public ScriptValue                                       NotValues;
    [OptionalTemplate]
    [TemplateDocumentation("A numeric value that specifies the minimum length of the identifier as a string. The Check template fails if the identifier is shorter than the minimum value.")]
    public int                                               MinimumLength;
    [OptionalTemplate]
    [TemplateDocumentation("A numeric value that specifies the maximum length of the identifier as a string. The Check template fails if the identifier is longer than the maximum value.")]
    public int                                               MaximumLength;
    [OptionalTemplate]
    [TemplateDocumentation("A string, numeric, or date value that specifies the minimum value of the identifier. The Check template fails if the identifier is less than the minimum value.")]
    public ScriptValue                                       MinimumValue;
    [OptionalTemplate]
    [TemplateDocumentation("A string, numeric, or date value that specifies the maximum value of the identifier. The Check template fails if the identifier is greater than the maximum value.")]
    public ScriptValue                                       MaximumValue;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that specifies a regular expression. The Check template fails if the identifier does not match the pattern.")]
    public string                                            Pattern;
    [OptionalTemplate]
    [TemplateDocumentation("A true/false value that determines whether the identifier is valid. The Check template fails if the condition is false.")]
    public bool?                                             Condition;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that specifies the error message to display if the Check template fails.")]
    public string                                            Message;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that specifies the type of user exception thrown if the Check template fails.")]
    public string                                            UserExceptionType;
    [OptionalTemplate]
    [TemplateDocumentation("A string value that specifies the url that the user will be redirected to if the Check template fails.")]
    public string                                            RedirectUrl;

    ///<out>True if the check failed, otherwise false.</out>
    public bool                                              Failed;

    public sealed class Interpreter : TemplateInterpreter<CheckProperties> {
      /// <summary>
      /// Rules run in a fixed order: Required and Prohibited first, then for non-null values Type,
      /// Values, NotValues, MinimumLength, MaximumLength, MinimumValue, MaximumValue and Pattern,
      /// and finally Condition. Each rule runs only while Failed is false, so the first failure
      /// wins and sets the only default message. A Message supplied by the template is never
      /// overwritten.
      /// </summary>
      public override CheckProperties Execute(Template template, CheckProperties check, ITemplateContext context) {
        object obj;
        // Names starting with "Settings.", compared case-insensitively, read a configuration
        // setting keyed by the text after the first dot, so "Settings.MaxRows" looks up "MaxRows".
        // Other dotted names go through ReservedIdentifier, and plain names are read straight from
        // the context.
        if (check.Identifier.Value.StartsWith("Settings.", StringComparison.OrdinalIgnoreCase)) {
          obj = context.Configuration.Settings[check.Identifier.Value.Substring(check.Identifier.Value.IndexOf('.') + 1)];
        }
        else if (check.Identifier.Value.IndexOf('.') != -1) {
          obj = context[new ReservedIdentifier((string)check.Identifier)];
        }
        else {
          obj = context[(string)check.Identifier];
        }
        // A stored Script is evaluated first, so the rules see its result rather than the script
        // itself.
        if (obj is Script) {
          obj = ScriptInterpreter.Evaluate((Script)obj, context);
        }
        var value = new ScriptValue(obj);
        // An index past the end yields Null. For example, Index 3 on a three-item list gives Null,
        // which Required would then reject.
        if (check.Index != null) {
          var list = value.AsList();
          if (list.Count > check.Index.Value) {
            value = value.AsList()[check.Index.Value];
          }
          else {
            value = ScriptValue.Null;
          }
        }
        // Required and Prohibited are the only rules besides Condition that also see null values.
        if (!check.Failed && check.Required && value.IsNull) {
          check.Failed = true;
          if (check.Message == null) {
            check.Message = (check.Description ?? (string)check.Identifier) + " is required.";
          }
        }
        if (!check.Failed && check.Prohibited && !value.IsNull) {
          check.Failed = true;
          if (check.Message == null) {
            check.Message = (check.Description ?? (string)check.Identifier) + " is not allowed.";
          }
        }
        // The rules in this block are skipped for null, so an absent optional value passes them
        // all.
        if (!value.IsNull) {
          if (!check.Failed && check.Type != null) {
            // canConvert is set to true when ToType throws. Either that or an Error-typed result
            // fails the check. On success the converted value replaces the original for all later
            // rules.
            var canConvert = false;
            try {
              value = value.ToType(check.Type);
            }
            catch {
              canConvert = true;
            }
            if (canConvert || value.ScriptType == ScriptType.Error) {
              check.Failed = true;
              if (check.Message == null) {
                check.Message = (check.Description ?? (string)check.Identifier) + " is not a valid " + check.Type.ToLower() + ".";
              }
            }
          }
          if (!check.Failed && check.Values != null && !check.Values.IsNull) {
            var exists = false;
            foreach (var checkValue in check.Values.AsList()) {
              // Stops at the first list entry equal to the value. An equality result that is not
              // true counts as no match.
              exists = ScriptValue.Equals(checkValue, value).AsBool() == true;
              if (exists) {
                break;
              }
            }
            // Fails when no entry matched; the NotValues block below inverts this and fails when
            // one did.
            check.Failed = !exists;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " is not valid.";
            }
          }
          if (!check.Failed && check.NotValues != null && !check.NotValues.IsNull) {
            var exists = false;
            foreach (var checkValue in check.NotValues.AsList()) {
              exists = ScriptValue.Equals(checkValue, value).AsBool() == true;
              if (exists) {
                break;
              }
            }
            check.Failed = exists;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " is not valid.";
            }
          }
          // Zero switches the rule off, since default(int) is 0. Length is measured on the string
          // form, so 12345 with MinimumLength 6 fails.
          if (!check.Failed && check.MinimumLength != default(int)) {
            check.Failed = value.AsString().Length < check.MinimumLength;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " must be at least " + check.MinimumLength + " characters.";
            }
          }
          // Zero also disables this rule; 12345 with MaximumLength 4 fails.
          if (!check.Failed && check.MaximumLength != default(int)) {
            check.Failed = value.AsString().Length > check.MaximumLength;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " must not be more than " + check.MaximumLength + " characters.";
            }
          }
          if (!check.Failed && check.MinimumValue != null) {
            // Fails only when the minimum is greater than the value, so the bound itself passes:
            // with minimum 10, the value 10 passes and 9 fails.
            check.Failed = ScriptValue.Compare(check.MinimumValue, value, ">").AsBool() == true;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " must be greater than or equal to " + check.MinimumValue.AsString() + ".";
            }
          }
          if (!check.Failed && check.MaximumValue != null) {
            // Fails only when the maximum is less than the value, so with maximum 10 the value 10
            // passes and 11 fails.
            check.Failed = ScriptValue.Compare(check.MaximumValue, value, "<").AsBool() == true;
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " must be less than or equal to " + check.MaximumValue.AsString() + ".";
            }
          }
          if (!check.Failed && check.Pattern != null) {
            // RegexStringValidator signals a non-matching string by throwing ArgumentException,
            // which is caught here and turned into a failure.
            var validator = new RegexStringValidator(check.Pattern);
            try {
              validator.Validate(value.AsString());
            }
            catch (ArgumentException) {
              check.Failed = true;
            }
            if (check.Failed && check.Message == null) {
              check.Message = (check.Description ?? (string)check.Identifier) + " is not valid.";
            }
          }
        }
        // Runs even for null values, after every other rule, and fails when the supplied condition
        // is false.
        if (!check.Failed && check.Condition != null) {
          check.Failed = !check.Condition.Value;
          if (check.Failed && check.Message == null) {
            check.Message = (check.Description ?? (string)check.Identifier) + " is not valid.";
          }
        }
        return check;
      } 
    }
  }

}
