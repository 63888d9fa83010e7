/*
 * Defines a base validator bound to one template field and the parameters given for it, with empty
 * PreValidate and PostValidate hooks for subclasses to override. Fail raises a DralenexException
 * that carries the template as its context. The required-property validator fails during
 * pre-validation when the script value is null.
 */
using System.Reflection;

namespace Dralenex.System {
	public class TemplatePropertiesValidator {}
	
	public class TemplatePropertyValidator {
		private Template _Template;

		private FieldInfo _FieldInfo;

		private object[] _Parameters;
	
		public TemplatePropertyValidator(Template template, FieldInfo fieldInfo, object[] parameters) {
			_Template = template;
			_FieldInfo = fieldInfo;
			_Parameters = parameters;
		}

		public void Fail() {
			// The template is passed as the exception context, so its details travel with the
			// error.
			throw new DralenexException("an invalid template property", "TemplatePropertyValidator failed.", new IDralenexExceptionContext[] { _Template });
		}

		public object[] Parameters {
			get {
				return _Parameters;
			}
		}
		
		public virtual void PostValidate(object value) {}

		public virtual void PreValidate(Script script) {}

		public virtual void PreValidate(ScriptValue scriptValue) {}

		public string PropertyName {
			get {
				return _FieldInfo.Name;
			}
		}
	}
	
	public class RequiredTemplatePropertyValidator : TemplatePropertyValidator {
		public RequiredTemplatePropertyValidator(Template template, FieldInfo fieldInfo, object[] parameters) : base(template, fieldInfo, parameters) {}

		public override void PreValidate(ScriptValue scriptValue) {
			if (scriptValue.IsNull) {
				Fail();
			}
		}
	}
}
