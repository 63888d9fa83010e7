/*
 * Names a column to sort by, together with a direction and a priority order. Every constructor
 * chains to the three-argument one: an omitted direction means Ascending and an omitted order
 * means Int32.MaxValue. A plain string converts implicitly to an ascending column with that
 * maximum order.
 */
using System;

namespace Dralenex.Compose
{
    public struct SortColumn
    {
        public string Name;
        public SortDirection Direction;
        public int Order;

        public SortColumn(string name)
            : this(name, SortDirection.Ascending)
        {
        }

        /// <summary>
        /// Only "Descending", in any letter case, gives a descending sort; any other text, such as
        /// "desc", sorts ascending.
        /// </summary>
        public SortColumn(string name, string direction)
            : this(name, direction.Equals("Descending", StringComparison.OrdinalIgnoreCase) ? SortDirection.Descending : SortDirection.Ascending)
        {
        }

        public SortColumn(string name, SortDirection direction)
            : this(name, direction, Int32.MaxValue)
        {
        }

        public SortColumn(string name, int order)
            : this(name, SortDirection.Ascending, order)
        {
        }

        public SortColumn(string name, SortDirection direction, int order)
        {
            this.Name = name;
            this.Direction = direction;
            this.Order = order;
        }

        public static implicit operator SortColumn(string name)
        {
            return new SortColumn(name);
        }
    }
}
