/*
 * Recognised workbook format versions as ushort codes, with Unsupported as zero.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
    public enum Version : ushort
    {
        Unsupported = 0x0,
        Biff5_7 = 0x0500,
        Biff8 = 0x0600
    }
}
