/*
 * Checks one value from the template context against declared rules and records the first failure
 * with a message. The interpreter resolves the identifier to a setting, a reserved dotted name or
 * a plain context entry. It then evaluates the value if it is a script, optionally picks a list
 * element, and runs the checks in a fixed order, each skipped once Failed is true. The result is
 * returned by changing the same properties object, so Failed and Message carry the outcome.
 */
using System;
using System.Configuration;
using System.Xml.Serialization;
using Dralenex.System;

namespace Dralenex.Present.Form {
  [Template("Present.Form/Validate")]
  public class ValidateProperties : TemplateProperties {
    [TemplateDocumentation("An identifier to validate.")]
    [RequiredTemplateAttribute]
    public Identifier Identifier;
    [TemplateDocumentation("A numeric value that specifies the list index to validate.")]
    [OptionalTemplateAttribute]
    public int? Index;
    [TemplateDocumentation("A string value that describes the identifier being validated.")]
    [OptionalTemplateAttribute]
    public string Description;
    [TemplateDocumentation("A true/false value that indicates whether the identifier must have a value.")]
    [OptionalTemplateAttribute]
    public bool Required;
    [TemplateDocumentation("A true/false value that indicates whether the identifier cannot have a value.")]
    [OptionalTemplateAttribute]
    public bool Prohibited;
    [TemplateDocumentation("A string value that specifies the required type of the identifier. Valid values are 'String', 'Number', 'Date', and 'Boolean'. The Validate template fails if the value of the identifier cannot be converted to the specified type.")]
    [OptionalTemplateAttribute]
    public string Type;
    [TemplateDocumentation("A list that specifies valid values. The Validate template fails if the value of the identifier is not equal to one of the values.")]
    [OptionalTemplateAttribute]
    public ScriptValue Values;
    [TemplateDocumentation("A list that specifies invalid values. The Validate template fails if the value of the identifier is equal to one of the values.")]
    [OptionalTemplateAttribute]
    public ScriptValue NotValues;
    [TemplateDocumentation("A numeric value that specifies the minimum length of the identifier as a string. The Validate template fails if the identifier is shorter than the minimum value.")]
    [OptionalTemplateAttribute]
    public int MinimumLength;
    [TemplateDocumentation("A numeric value that specifies the maximum length of the identifier as a string. The Validate template fails if the identifier is longer than the maximum value.")]
    [OptionalTemplateAttribute]
    public int MaximumLength;
    [TemplateDocumentation("A string, numeric, or date value that specifies the minimum value of the identifier. The Validate template fails if the identifier is less than the minimum value.")]
    [OptionalTemplateAttribute]
    public ScriptValue MinimumValue;
    [TemplateDocumentation("A string, numeric, or date value that specifies the maximum value of the identifier. The Validate template fails if the identifier is greater than the maximum value.")]
    [OptionalTemplateAttribute]
    public ScriptValue MaximumValue;
    [TemplateDocumentation("A string value that specifies a regular expression. The Validate template fails if the identifier does not match the pattern.")]
    [OptionalTemplateAttribute]
    public string Pattern;
    [TemplateDocumentation("A true/false value that determines whether the identifier is valid. The Validate template fails if the condition is false.")]
    [OptionalTemplateAttribute]
    public bool? Condition;
    [TemplateDocumentation("A string value that specifies the error message to display if the Validate template fails.")]
    [OptionalTemplateAttribute]
    public string Message;
    /// <summary>
    /// Result flag, not a template attribute. Every check below runs only while it is false, so if
    /// it is already true on entry nothing is re-checked and the existing Message is kept.
    /// </summary>
    public bool Failed;
    public sealed class Interpreter : TemplateInterpreter<ValidateProperties> {
      public override ValidateProperties Execute(Template template, ValidateProperties validate, ITemplateContext context) {
        object value;
        // A name such as "Settings.Timeout" is read from the configuration settings as "Timeout":
        // the prefix is matched ignoring case and the name is cut at the first dot. Other dotted
        // names go through ReservedIdentifier, and names without a dot are read from the context
        // directly.
        if (validate.Identifier.Value.StartsWith("Settings.", StringComparison.OrdinalIgnoreCase))
          value = context.Configuration.Settings[validate.Identifier.Value.Substring(validate.Identifier.Value.IndexOf('.') + 1)];
        else if (validate.Identifier.Value.IndexOf('.') != -1)
          value = context[new ReservedIdentifier((string)validate.Identifier)];
        else
          value = context[(string)validate.Identifier];

        // A stored script is evaluated in the same context, so the checks see its result rather
        // than the script itself.
        if (value is Script)
          value = ScriptInterpreter.Evaluate((Script)value, context);

        ScriptValue scriptValue = new ScriptValue(value);

        // An index past the end yields Null rather than throwing. With three items, Index 3 fails
        // Count > 3, so the value becomes Null, Required fails and the value checks are skipped.
        if (validate.Index != null) {
          var list = scriptValue.AsList();
          if (list.Count > (int)validate.Index)
            scriptValue = scriptValue.AsList()[(int)validate.Index];
          else
            scriptValue = ScriptValue.Null;
        }

        // Required and Prohibited run before the null guard below; every later check but Condition
        // is skipped for a null value.
        if (!validate.Failed && validate.Required && scriptValue.IsNull) {
          validate.Failed = true;
          // Message is filled only when it is null, so a message supplied by the template wins and
          // only the first failure writes one. The label falls back to the identifier, as in
          // "Email is required."
          if (validate.Message == null)
            validate.Message = (validate.Description ?? (string)validate.Identifier) + " is required.";
        }

        if (!validate.Failed && validate.Prohibited && !scriptValue.IsNull) {
          validate.Failed = true;
          if (validate.Message == null)
            validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not allowed.";
        }

        if (!scriptValue.IsNull) {
          // The converted value replaces scriptValue, so the later length, list and range checks
          // use it. Both a thrown conversion and an Error-typed result fail, giving for example
          // "Amount is not a valid number." for Type "Number".
          if (!validate.Failed && validate.Type != null) {
            bool failed = false;
            try {
              scriptValue = scriptValue.ToType((ScriptType)validate.Type);
            }
            catch {
              failed = true;
            }

            if (failed || (object)scriptValue.ScriptType == (object)ScriptType.Error) {
              validate.Failed = true;
              if (validate.Message == null)
                validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not a valid " + validate.Type.ToLower() + ".";
            }
          }

          // Passes only if some entry equals the value. A null equality result counts as unequal,
          // and an empty list always fails.
          if (!validate.Failed && (object)validate.Values != null && !validate.Values.IsNull) {
            bool contains = false;
            foreach (ScriptValue value2 in validate.Values.AsList()) {
              contains = ScriptValue.Equals(value2, scriptValue).AsBool() ?? false;
              if (contains)
                break;
            }

            validate.Failed = !contains;
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not valid.";
          }

          // Inverse of Values: fails on the first entry that equals the value and passes on an
          // empty list.
          if (!validate.Failed && (object)validate.NotValues != null && !validate.NotValues.IsNull) {
            bool contains = false;
            foreach (ScriptValue value2 in validate.NotValues.AsList()) {
              contains = ScriptValue.Equals(value2, scriptValue).AsBool() ?? false;
              if (contains)
                break;
            }

            validate.Failed = contains;
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not valid.";
          }

          // Zero means no limit. Length is taken on the string form, so MinimumLength 3 fails for
          // "ab" (2 < 3).
          if (!validate.Failed && validate.MinimumLength != 0) {
            validate.Failed = (scriptValue.AsString().Length < validate.MinimumLength);
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " must be at least " + validate.MinimumLength + " characters.";
          }

          // Likewise, zero turns the check off; MaximumLength 5 fails for "abcdef".
          if (!validate.Failed && validate.MaximumLength != 0) {
            validate.Failed = (scriptValue.AsString().Length > validate.MaximumLength);
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " must not be more than " + validate.MaximumLength + " characters.";
          }

          // The object cast makes this a plain reference null check. The check fails when the
          // minimum is greater than the value: MinimumValue 10 and value 7 give 10 > 7, which is
          // true. A null comparison result passes.
          if (!validate.Failed && (object)validate.MinimumValue != null) {
            validate.Failed = ScriptValue.Compare(validate.MinimumValue, scriptValue, ">").AsBool() ?? false;
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " must be greater than or equal to " + validate.MinimumValue.AsString() + ".";
          }

          // Mirror of the minimum check: fails when the maximum is less than the value, and a null
          // comparison result passes.
          if (!validate.Failed && (object)validate.MaximumValue != null) {
            validate.Failed = ScriptValue.Compare(validate.MaximumValue, scriptValue, "<").AsBool() ?? false;
            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " must be less than or equal to " + validate.MaximumValue.AsString() + ".";
          }

          // RegexStringValidator.Validate signals a mismatch by throwing ArgumentException, which
          // is caught here as a failure; only the Validate call sits inside the try.
          if (!validate.Failed && validate.Pattern != null) {
            var regex = new RegexStringValidator(validate.Pattern);
            try {
              regex.Validate(scriptValue.AsString());
            }
            catch (ArgumentException) {
              validate.Failed = true;
            }

            if (validate.Failed && validate.Message == null)
              validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not valid.";
          }
        }

        // Sits outside the null guard, so Condition is applied to null values too; false fails
        // with the generic message.
        if (!validate.Failed && validate.Condition != null) {
          validate.Failed = !validate.Condition.Value;
          if (validate.Failed && validate.Message == null)
            validate.Message = (validate.Description ?? (string)validate.Identifier) + " is not valid.";
        }

        return validate;
      }
    }
  }
}
