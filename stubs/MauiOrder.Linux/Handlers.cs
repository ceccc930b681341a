/*
 * Stand-ins for the platform handlers: they carry the MauiContext over the app's services, so
 * Shell resolves pages through DI and the window's alerts reach the host, and they do the
 * platform's part of layout (measure and arrange through the cross-platform layout code). No
 * platform view exists; PlatformView is a plain object.
 */
using Microsoft.Maui.Handlers;

namespace MauiOrder.Linux;

internal sealed class HostElementHandler(CommandMapper? commands = null)
    : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostElementHandler>(), commands)
{
    protected override object CreatePlatformElement() => new();
}

internal sealed class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>(), Commands)
{
    /// <summary>Focus succeeds at once, as a platform view takes the focus it is given.</summary>
    private static readonly CommandMapper<IView, HostViewHandler> Commands = new()
    {
        [nameof(IView.Focus)] = (_, view, args) =>
        {
            view.IsFocused = true;
            (args as RetrievePlatformValueRequest<bool>)?.SetResult(true);
        },
    };

    protected override object CreatePlatformView() => new();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        if (VirtualView is ICrossPlatformLayout layout)
            return layout.CrossPlatformMeasure(widthConstraint, heightConstraint);
        double w = VirtualView.Width >= 0 ? VirtualView.Width : 0;
        double h = VirtualView.Height >= 0 ? VirtualView.Height : 0;
        return new Size(w, h);
    }

    public override void PlatformArrange(Rect frame)
    {
        if (VirtualView is ICrossPlatformLayout layout)
            layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
    }
}
