/*
 * Font option flags that combine bitwise; None means no bits are set.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
    [Flags]
    public enum FontOptions : ushort
    {
        None = 0x0000,
        Italic = 0x0002,
        StrikeOut = 0x0008
    }
}
