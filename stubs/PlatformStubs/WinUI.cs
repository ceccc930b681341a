/*
 * Stand-ins for the WinUI types the shared code names (OrderStoragePage's mouse-wheel zoom).
 * Enough to compile on plain net10.0; no platform view here is a FrameworkElement, so nothing
 * raises them.
 */
namespace Microsoft.UI.Xaml
{
    public class FrameworkElement
    {
        public event Input.PointerEventHandler? PointerWheelChanged;
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public class PointerRoutedEventArgs : EventArgs
    {
        public bool Handled { get; set; }

        public Microsoft.UI.Input.PointerPoint GetCurrentPoint(FrameworkElement relativeTo) => new();
    }
}

namespace Microsoft.UI.Input
{
    public class PointerPoint
    {
        public Windows.Foundation.Point Position { get; init; }
        public PointerPointProperties Properties { get; init; } = new();
    }

    public class PointerPointProperties
    {
        public int MouseWheelDelta { get; init; }
    }
}

namespace Windows.Foundation
{
    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
