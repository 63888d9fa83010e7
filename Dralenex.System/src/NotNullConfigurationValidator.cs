/*
 * Rejects a configured object that is missing or whose value is null, and otherwise defers to the
 * base validator.
 */
using System;

namespace Dralenex.System {
    public class NotNullConfigurationValidator : ConfigurationValidator {
        /// <summary>
        /// Returns an error message, or whatever the base check returns once both null tests pass.
        /// </summary>
        internal override string Validate(Configuration configuration, ConfiguredObject configuredObject) {
            if (configuredObject == null) {
                return "Object does not exist or is not defined.";
            } else if (configuredObject.UntypedObject == null) {
                return "Value of " + configuredObject.Context.Source + " is null.";
            }
            return base.Validate(configuration, configuredObject);
        }
    }
}
