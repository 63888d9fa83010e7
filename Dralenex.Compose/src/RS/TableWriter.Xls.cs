using System.Collections.Generic;
using System.Web;
using Dralenex.Select;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Helper class that exposes methods to write the report in various formats.
    /// </summary>
    public sealed partial class TableWriter
    {
        /// <summary>Helper class that exposes methods to write the report in XLS format.
        /// </summary>
        public static partial class Xls
        {
            #region Static data
            /// <summary>Represents a collection of Microsoft Excel styles.</summary>
            public static StyleCollection Styles;
            /// <summary>Maps script closures to formulas.</summary>
            public static Dictionary<System.ScriptClosure, Formula> Formulas;
            #endregion
        }
    }
}
