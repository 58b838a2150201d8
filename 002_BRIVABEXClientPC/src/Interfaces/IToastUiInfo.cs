/*
 * Settable toast fields: a header, one text line, a delay, a flag for whether the toast stays on
 * screen, and a handle type.
 */
using Common;

namespace BRIVABEX.ClientPC.Interfaces
{
    public interface IToastUiInfo
    {
        string Header { get; set; }
        string Line1 { get; set; }
        int Delay { get; set; }
        bool ShouldStayOnScreen { get; set; }
        ToastHandleType HandleType { get; set; }
    }
}
