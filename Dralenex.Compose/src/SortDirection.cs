/*
 * Two sort orders stored as a byte: Ascending is 0 and Descending is 1.
 */
namespace Dralenex.Compose
{
    public enum SortDirection : byte
    {
        Ascending,
        Descending
    }
}
