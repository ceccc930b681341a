/*
 * Stand-in for AppoMobi.Maui.Gestures (not served here): the shared app only calls UseGestures on
 * its builder, which the package uses to register its gesture handlers. Nothing to register here.
 */
namespace AppoMobi.Maui.Gestures
{
    public static class GesturesExtensions
    {
        public static MauiAppBuilder UseGestures(this MauiAppBuilder builder) => builder;
    }
}
