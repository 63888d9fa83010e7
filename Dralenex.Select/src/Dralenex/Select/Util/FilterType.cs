/*
 * Two filter modes, Include and Exclude, with Include as zero.
 */
namespace Dralenex.Select.Util
{
    public enum FilterType
    {
        Include,
        Exclude
    }
}
