/*
 * Exposes two script functions under the "Validate" name. Each converts its script values to
 * strings and hands them to the configuration's access control, which must be an AccessControl2 or
 * the cast throws.
 */
using Dralenex.Application;
using Dralenex.System;

namespace Dralenex.Application
{
    [ScriptFunctions("Validate")]
    public static class AccessControlValidateFunctions
    {
        public static ScriptValue NewPassword(Configuration configuration, ScriptValue userId, ScriptValue newPassword, ScriptValue verifyNewPassword)
        {
            // Both entries must match exactly; when they differ, short-circuiting skips the
            // access-control check and the result is false.
            return newPassword.AsString() == verifyNewPassword.AsString() && ((AccessControl2)configuration.AccessControl).ValidateNewPassword(configuration, userId.AsString(), newPassword.AsString());
        }

        public static ScriptValue Password(Configuration configuration, ScriptValue userId, ScriptValue password)
        {
            return ((AccessControl2)configuration.AccessControl).ValidatePassword(configuration, userId.AsString(), password.AsString());
        }
    }
}
