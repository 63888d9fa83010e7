namespace Dralenex.System
{
    /// <summary>
    /// Marks a class as containing script functions in the specified namespace.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    public sealed class ScriptFunctionsAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the namespace of the script functions.
        /// </summary>
        public readonly string Namespace;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="namespace">The namespace of the script functions.</param>
        public ScriptFunctionsAttribute(string @namespace)
        {
            // Function names are built as "<Namespace>.<Method>" for matching and listing, so null
            // is rejected here.
            if (@namespace == null)
            {
                throw new global::System.ArgumentNullException("namespace");
            }

            Namespace = @namespace;
        }
    }
}
