using System.Web.UI;
using Dralenex.Compose.List;
using Dralenex.Compose;
using Dralenex.System;

namespace Dralenex.Compose
{
    public partial class ListWriter : ReportWriter
    {
    }
}
