/*
 * Zooms and pans the gallery's main image. The page has two layouts, one for tablet or desktop and
 * one for phone, and only one is visible, chosen by device idiom. Pinch, pan and double-tap
 * recognizers, plus a mouse wheel handler attached by reflection on Windows, all update the same
 * scale and offset fields, apply them to the active image and report the scale to the view model.
 * Scale stays between 1 and 5, and a gesture that ends at or below 1.05 snaps back to an unzoomed,
 * untranslated image. Leaving the page detaches the wheel handler, cleans up the view model and
 * resets zoom.
 */
using MauiOrder.ViewModels;
using System.Runtime.CompilerServices;

namespace MauiOrder.Views;

public partial class SangPage : ContentPage
{
    private readonly SangViewModel _vm;
    /// <summary>
    /// _currentScale is the scale now applied; _startScale keeps its value from the start of a
    /// pinch, and each pinch update multiplies it by e.Scale.
    /// </summary>
    private double _currentScale = 1;
    private double _startScale = 1;
    /// <summary>
    /// Translation offsets persist between pans; _startX and _startY snapshot them when a pan
    /// starts, so TotalX and TotalY are added to the position the pan began from.
    /// </summary>
    private double _xOffset, _yOffset;
    private double _startX, _startY;
    private const double MIN_SCALE = 1.0;
    private const double MAX_SCALE = 5.0;

    public SangPage(SangViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    object? _nativeWheelHandler;

    // 폰에서는 폰 전용 컨테이너, 그 외에는 기본 컨테이너 사용
    Image GetMainImage()
    {
        // Both layouts exist in the page; the idiom picks which image and container receive the
        // transforms, matching the OnIdiom visibility in the markup.
        if (DeviceInfo.Idiom != DeviceIdiom.Phone)
            return mainImage;
        return mainImagePhone;
    }

    View GetImageContainer()
    {
        if (DeviceInfo.Idiom != DeviceIdiom.Phone)
            return imageContainer;
        return imageContainerPhone;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Cleanup unregisters on every disappearance (CropPage is pushed over this page), so each
        // appearance registers again.
        _vm.RegisterMsg();
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // 두 컨테이너 중 하나만 보이므로, 활성화된 것에 마우스 휠 핸들러 부착
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
            {
                // The delay lets the handler and its native control be created; if they still do
                // not exist, AttachWheelEventRuntime reschedules itself every 300 ms.
                AttachWheelEventRuntime();
            });
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        DetachWheelEventRuntime();
        _vm.Cleanup();
        ResetZoom();
    }// MAUI가 WinUI를 래핑해 네이티브 뷰의 PointerWheelChanged를 public으로 노출하지 않기 때문에
     //리플렉션 EventInfo 경로로 강제 등록 + 휠 delta 처리
    void AttachWheelEventRuntime()
    {	
        try
        {
            // MAUI 핸들러를 통해 활성화된 네이티브 컨트롤 가져오기
            var nativeControl = GetMainImage().Handler?.PlatformView;
            
            if (nativeControl == null)
            {
                Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), AttachWheelEventRuntime);
                return;
            }

            // Looks for the event on the native image first and falls back to the container's
            // native view, keeping whichever control was used.
            var eventInfo = nativeControl.GetType().GetEvent("PointerWheelChanged");
            if (eventInfo == null)
            {
                var nativeContainer = GetImageContainer().Handler?.PlatformView;
                eventInfo = nativeContainer?.GetType().GetEvent("PointerWheelChanged");
                nativeControl = nativeContainer;
            }

            if (eventInfo != null && nativeControl != null)
            {
                Action<object, object> onWheel = OnNativeWheelChanged;
                // Builds a delegate of the event's own handler type bound to OnNativeWheelChanged,
                // whose parameters are object; the control, event and delegate are stored as a
                // tuple so DetachWheelEventRuntime removes exactly this handler.
                var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType!, onWheel.Target, onWheel.Method);
                // An attach that ran after the page had already detached is removed first, so
                // handlers never stack.
                DetachWheelEventRuntime();
                eventInfo.AddEventHandler(nativeControl, handler);
                _nativeWheelHandler = (nativeControl, eventInfo, handler);
            }
        }
        catch (Exception)
        {
        }
    }

    void DetachWheelEventRuntime()
    {
        try
        {
            // Acts only on a three-part tuple of the expected types; when nothing was attached the
            // field is null and nothing happens.
            if (_nativeWheelHandler is ITuple t
                && t.Length == 3
                && t[0] is object nativeControl
                && t[1] is System.Reflection.EventInfo eventInfo
                && t[2] is Delegate handler)
            {
                eventInfo.RemoveEventHandler(nativeControl, handler);
                _nativeWheelHandler = null;
            }
        }
        catch { }
    }

    // 휠 delta 처리
    void OnWheelDelta(int delta)
    {
        // Each wheel step multiplies the scale: going up from 1.0 gives 1.15, then 1.3225; going
        // down from 1.15 gives 0.9775, which is clamped to 1 and then triggers ResetZoom.
        double factor = delta > 0 ? 1.15 : 0.85;
        _currentScale = Math.Clamp(_currentScale * factor, MIN_SCALE, MAX_SCALE);

        GetMainImage().Scale = _currentScale;
        _vm.UpdateZoom(_currentScale);

        if (_currentScale <= 1.05) ResetZoom();
    }

    void OnNativeWheelChanged(object s, object e)
    {
        try
        {
            // UIElement 타입을 리플렉션으로 직접 로드
            var uiType = Type.GetType("Microsoft.UI.Xaml.UIElement, Microsoft.WinUI");
            
            // Gets the pointer point with null as the relative element, then its MouseWheelDelta,
            // all by reflection; any missing member leaves delta at 0, so nothing changes.
            var point = e?.GetType().GetMethod("GetCurrentPoint", [uiType!])?.Invoke(e, [null]);
            var properties = point?.GetType().GetProperty("Properties")?.GetValue(point);
            int delta = (int?)properties?.GetType().GetProperty("MouseWheelDelta")?.GetValue(properties) ?? 0;

            if (delta != 0)
            {
                // The scale change is posted to the main thread because it sets view properties.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => OnWheelDelta(delta));
            }
        }
        catch (Exception) { }
    }

    // 크로스 플랫폼 - 핀치
    void OnPinchUpdated(object? sender, PinchGestureUpdatedEventArgs e)
    {
        switch (e.Status)
        {
            case GestureStatus.Started:
                _startScale = _currentScale; break;
            case GestureStatus.Running:
                // Clamped to 1–5. The current offsets are reapplied, so the image keeps its pan
                // position while scaling.
                _currentScale = Math.Clamp(_startScale * e.Scale, MIN_SCALE, MAX_SCALE);
                GetMainImage().Scale = _currentScale;
                GetMainImage().TranslationX = _xOffset;
                GetMainImage().TranslationY = _yOffset;
                _vm.UpdateZoom(_currentScale);
                break;
            case GestureStatus.Completed:
                if (_currentScale <= 1.05) ResetZoom();
                break;
        }
    }

    // 크로스 플랫폼 - 패닝
    void OnPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        // Panning is ignored at scale 1, so an unzoomed image cannot be moved.
        if (_currentScale <= 1) return;
        switch (e.StatusType)
        {
            case GestureStatus.Started: _startX = _xOffset; _startY = _yOffset; break;
            case GestureStatus.Running:
                _xOffset = _startX + e.TotalX; _yOffset = _startY + e.TotalY;
                GetMainImage().TranslationX = _xOffset; GetMainImage().TranslationY = _yOffset; break;
        }
    }

    // 더블탭
    void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-tap toggles: any zoom resets, otherwise the image jumps to 2x.
        if (_currentScale > 1) ResetZoom();
        else { _currentScale = 2.0; GetMainImage().Scale = _currentScale; _vm.UpdateZoom(_currentScale); }
    }

    /// <summary>
    /// Returns the active image to scale 1 with no translation and tells the view model; gestures
    /// that end near 1 call this too.
    /// </summary>
    void ResetZoom()
    {
        _currentScale = 1;
        _xOffset = _yOffset = 0;
        GetMainImage().Scale = 1;
        GetMainImage().TranslationX = 0;
        GetMainImage().TranslationY = 0;
        _vm.UpdateZoom(1);
    }
}
