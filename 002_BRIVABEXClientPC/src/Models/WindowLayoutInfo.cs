using System.Windows;

namespace BRIVABEX.ClientPC.Models
{
    /// <summary>
    /// Main window layout saved as JSON (MainWindowLayout.json); either part may be null.
    /// </summary>
    public class WindowLayoutInfo
    {
        public WindowLayoutInfo(WindowSizeInfo sizeInfo, WindowLocationInfo locationInfo)
        {
            SizeInfo = sizeInfo;
            LocationInfo = locationInfo;
        }

        public WindowSizeInfo SizeInfo { get; set; }

        public WindowLocationInfo LocationInfo { get; set; }
    }

    public class WindowSizeInfo
    {
        /// <summary>
        /// The properties are get-only, so JSON fills them only through this constructor; parameter
        /// names must match the property names.
        /// </summary>
        public WindowSizeInfo(WindowState windowState, Size currentSize, Size normalSize)
        {
            WindowState = windowState;
            CurrentSize = currentSize;
            NormalSize = normalSize;
        }

        public WindowState WindowState { get; }

        public Size CurrentSize { get; }

        public Size NormalSize { get; }
    }

    public class WindowLocationInfo
    {
        /// <summary>
        /// Same rule: parameter names must match the get-only properties.
        /// </summary>
        public WindowLocationInfo(double left, double top)
        {
            Left = left;
            Top = top;
        }

        public double Left { get; }

        public double Top { get; }
    }
}
