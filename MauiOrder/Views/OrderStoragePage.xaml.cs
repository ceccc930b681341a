/*
 * Sends barcodes, whether from the entry flow or from BleScannerHub, to the view model, whose
 * storage rows the XAML binds, and draws the warehouse map bitmap on a SkiaSharp canvas with a
 * marker at the view model's Xx/Yy. OnAppearing wires the view-model, scanner and native wheel
 * events, and OnDisappearing unhooks them, frees the bitmap and calls Cleanup. Panning, pinching
 * and wheel zoom all write one shared view state, _mapScale plus _mapOffsetX/Y in canvas pixels,
 * which the paint handler reads to lay out the bitmap. Each change ends with InvalidateSurface so
 * the next paint shows it.
 */
using System.ComponentModel;
using MauiOrder.ViewModels;
using Microsoft.UI.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace MauiOrder.Views;

public partial class OrderStoragePage : ContentPage
{
    private readonly OrderStorageViewModel _vm;

    /// <summary>
    /// Owned by the page: it is disposed whenever it is replaced and in OnDisappearing.
    /// </summary>
    private SKBitmap? _mapBitmap;
    /// <summary>
    /// Coordinate space of the view model's Xx/Yy, mapped onto the drawn bitmap by ratio, so it
    /// does not depend on the bitmap's pixel size.
    /// </summary>
    private const float MAP_SRC_W = 4800;
    private const float MAP_SRC_H = 2400;
    /// <summary>
    /// Zoom bounds, as multiples of the size at which the bitmap fits the canvas.
    /// </summary>
    private const float SCALE_MIN = 0.3f;
    private const float SCALE_MAX = 20.0f;

    private float _mapScale = 1.0f;
    /// <summary>
    /// Offsets in canvas pixels from the centered position, so offsets of 0 keep the fitted map
    /// centered.
    /// </summary>
    private float _mapOffsetX;
    private float _mapOffsetY;
    /// <summary>
    /// Live touch points keyed by touch id; the count picks the gesture: one pans, two pinch, more
    /// are only tracked.
    /// </summary>
    private readonly Dictionary<long, SKPoint> _touches = new();

    /// <summary>
    /// Snapshot of the view state when the second finger lands; every pinch step is computed from
    /// it, not from the last step, so no rounding builds up.
    /// </summary>
    private float _pinchStartDist = 1;
    private float _pinchStartScale = 1;
    private float _pinchStartOffX;
    private float _pinchStartOffY;
    private SKPoint _pinchStartMid;

    private float _density = 1.0f;
    /// <summary>
    /// Pixel size from the last paint; gesture math measures from its center and reads zero until
    /// the first paint.
    /// </summary>
    private SKSizeI _canvasSize;

    private FrameworkElement? _nativeMapView;

    public OrderStoragePage(OrderStorageViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        // Read once to turn the wheel pointer's device-independent position into canvas pixels.
        _density = (float)Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Cleanup unregisters on every disappearance, so each appearance registers again.
        _vm.RegisterMsg();
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.MapPointChanged += OnMapPointChanged;
        BleScannerHub.BarcodeReceived += OnBleBarcode;

        // Needed because OnDisappearing disposes the bitmap, so each time the page appears it
        // reloads from the current path.
        if (!string.IsNullOrEmpty(_vm.MapImagePath))
            LoadMapBitmap(_vm.MapImagePath);

        // The native view may not exist yet, so attaching is tried now and again whenever the
        // handler changes.
        mapCanvas.HandlerChanged += OnMapCanvasHandlerChanged;
        AttachWheelZoom();

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () =>
        {
            BarcodeEntry.Focus();
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unhooks everything OnAppearing added, so repeated appear/disappear cycles never stack
        // handlers.
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.MapPointChanged -= OnMapPointChanged;
        BleScannerHub.BarcodeReceived -= OnBleBarcode;
        mapCanvas.HandlerChanged -= OnMapCanvasHandlerChanged;
        DetachWheelZoom();
        _mapBitmap?.Dispose();
        _mapBitmap = null;
        _vm.Cleanup();
    }

    /// <summary>
    /// Runs the same command as a typed barcode, but only when its CanExecute allows it.
    /// </summary>
    private void OnBleBarcode(string barcode)
    {
        _vm.BarcodeInput = barcode;
        if (_vm.BarcodeCompletedCommand!.CanExecute(null))
            _vm.BarcodeCompletedCommand.Execute(null);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_vm.MapImagePath))
        {
            // Posted to the main thread so the bitmap swap and redraw run on the UI thread,
            // whatever thread raised the change.
            MainThread.BeginInvokeOnMainThread(() => LoadMapBitmap(_vm.MapImagePath));
        }
    }

    private void OnMapPointChanged()
    {
        MainThread.BeginInvokeOnMainThread(() => mapCanvas.InvalidateSurface());
    }

    private void LoadMapBitmap(string path)
    {
        // A missing or empty path keeps the current bitmap and view.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        _mapBitmap?.Dispose();
        _mapBitmap = SKBitmap.Decode(path);
        // A new map resets zoom and pan and drops stale touches, so a gesture left over from the
        // old map can't carry into the new one.
        _mapScale = 1.0f; _mapOffsetX = 0; _mapOffsetY = 0;
        _touches.Clear();
        mapCanvas.InvalidateSurface();
    }

    // ============ Paint ============

    private void OnMapPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var info = e.Info;
        // Recorded here for the gesture handlers, which have no other access to the pixel size.
        _canvasSize = new SKSizeI(info.Width, info.Height);
        // Cleared first so the area outside the bitmap shows the background when the map is zoomed
        // out or panned.
        canvas.Clear(new SKColor(26, 26, 46));
        if (_mapBitmap == null) return;

        float aspect = (float)_mapBitmap.Width / _mapBitmap.Height;
        float canvasAspect = (float)info.Width / info.Height;
        float bmpW, bmpH;
        // Fits by the limiting side: a 4800x2400 bitmap on a 1000x800 canvas has aspect 2 > 1.25,
        // so it is 1000x500, and at scale 1 with zero offsets top is (800-500)/2 = 150.
        if (aspect > canvasAspect)
        {
            bmpW = info.Width;
            bmpH = bmpW / aspect;
        }
        else
        {
            bmpH = info.Height;
            bmpW = bmpH * aspect;
        }

        float scaledW = bmpW * _mapScale;
        float scaledH = bmpH * _mapScale;

        float left = (info.Width - scaledW) / 2f + _mapOffsetX;
        float top = (info.Height - scaledH) / 2f + _mapOffsetY;

        var dest = SKRect.Create(left, top, scaledW, scaledH);
        canvas.DrawBitmap(_mapBitmap, dest);

        // A location at (0,0) counts as no location and draws no marker.
        if (_vm.Xx > 0 || _vm.Yy > 0)
        {
            // Proportional mapping: Xx = 2400 puts the dot halfway across scaledW, whatever the
            // zoom.
            float dotX = left + (_vm.Xx / MAP_SRC_W) * scaledW;
            float dotY = top + (_vm.Yy / MAP_SRC_H) * scaledH;
            // The marker grows with zoom but never shrinks below 12 pixels: scale 0.3 gives 12,
            // scale 2 gives 40.
            float radius = Math.Max(12, 20 * _mapScale);

            using var fill = new SKPaint { Color = new SKColor(255, 64, 64, 230), IsAntialias = true };
            using var stroke = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true };
            using var halo = new SKPaint { Color = new SKColor(255, 255, 255, 110), Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
            canvas.DrawCircle(dotX, dotY, radius, fill);
            canvas.DrawCircle(dotX, dotY, radius, stroke);
            canvas.DrawCircle(dotX, dotY, radius + 6, halo);

            using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            using var font = new SKFont(SKTypeface.Default, Math.Max(11, 14 * _mapScale));
            string coordText = _vm.StorageCode;
            var w = font.MeasureText(coordText);
            // Centered on the dot by the measured width, with the baseline 5 pixels above the
            // circle.
            canvas.DrawText(coordText, dotX - w / 2f, dotY - radius - 5, SKTextAlign.Left, font, textPaint);
        }
    }

    // ============ Touch ============

    private void OnMapTouch(object? sender, SKTouchEventArgs e)
    {
        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                _touches[e.Id] = e.Location;
                if (_touches.Count == 2)
                    SnapPinchStart();
                break;

            case SKTouchAction.Moved:
                if (_touches.ContainsKey(e.Id))
                {
                    if (_touches.Count == 1)
                    {
                        var prev = _touches[e.Id];
                        _mapOffsetX += e.Location.X - prev.X;
                        _mapOffsetY += e.Location.Y - prev.Y;
                        mapCanvas.InvalidateSurface();
                    }
                    else if (_touches.Count == 2)
                    {
                        // The point is stored before ApplyPinch reads both; break skips the store
                        // below.
                        _touches[e.Id] = e.Location;
                        ApplyPinch();
                        break;
                    }
                    _touches[e.Id] = e.Location;
                }
                break;

            case SKTouchAction.Released:
            case SKTouchAction.Cancelled:
                _touches.Remove(e.Id);
                if (_touches.Count == 1)
                {
                    var id = _touches.Keys.First();
                    _touches[id] = _touches[id];
                }
                // Three fingers down to two: the pinch goes on from the remaining pair.
                else if (_touches.Count == 2)
                    SnapPinchStart();
                break;
        }
        // SkiaSharp only keeps sending Moved and Released for a touch whose Pressed was marked
        // handled.
        e.Handled = true;
    }

    private void SnapPinchStart()
    {
        var pts = _touches.Values.ToArray();
        if (pts.Length < 2) return;
        // Distance and midpoint are symmetric, so the dictionary's order of the two points does
        // not matter.
        float d = SKPoint.Distance(pts[0], pts[1]);
        // Floored at 1 so ApplyPinch never divides by zero.
        if (d < 1f) d = 1f;
        _pinchStartDist = d;
        _pinchStartMid = new SKPoint((pts[0].X + pts[1].X) / 2f, (pts[0].Y + pts[1].Y) / 2f);
        _pinchStartScale = _mapScale;
        _pinchStartOffX = _mapOffsetX;
        _pinchStartOffY = _mapOffsetY;
    }

    private void ApplyPinch()
    {
        var pts = _touches.Values.ToArray();
        if (pts.Length < 2) return;
        float d = SKPoint.Distance(pts[0], pts[1]);
        if (d < 1f) return;

        var midNow = new SKPoint((pts[0].X + pts[1].X) / 2f, (pts[0].Y + pts[1].Y) / 2f);
        float newScale = Math.Clamp(_pinchStartScale * (d / _pinchStartDist), SCALE_MIN, SCALE_MAX);
        // Taken after clamping, so at a zoom limit the offsets follow the clamped scale, not the
        // raw finger distance.
        float ratio = newScale / _pinchStartScale;

        float halfW = _canvasSize.Width / 2f;
        float halfH = _canvasSize.Height / 2f;
        // Keeps the map point under the starting midpoint under the current midpoint: half 500,
        // start offset 0, start mid 600, mid now 600, ratio 2 gives (0-100)*2+100 = -100.
        _mapOffsetX = (_pinchStartOffX - (_pinchStartMid.X - halfW)) * ratio + (midNow.X - halfW);
        _mapOffsetY = (_pinchStartOffY - (_pinchStartMid.Y - halfH)) * ratio + (midNow.Y - halfH);
        _mapScale = newScale;
        mapCanvas.InvalidateSurface();
    }

    // ============ Mouse wheel zoom ============

    private void OnMapCanvasHandlerChanged(object? sender, EventArgs e)
    {
        AttachWheelZoom();
    }

    private void AttachWheelZoom()
    {
        // The identity check stops a second subscription when OnAppearing and HandlerChanged find
        // the same native view; a new view first has the old one unhooked.
        if (mapCanvas.Handler?.PlatformView is FrameworkElement native && _nativeMapView != native)
        {
            DetachWheelZoom();
            _nativeMapView = native;
            native.PointerWheelChanged += OnWheelZoom;
        }
    }

    private void DetachWheelZoom()
    {
        if (_nativeMapView != null)
        {
            _nativeMapView.PointerWheelChanged -= OnWheelZoom;
            _nativeMapView = null;
        }
    }

    private void OnWheelZoom(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_nativeMapView!);
        int delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;

        // One notch of 120 zooms by 1.1; -240 divides by 1.21.
        float zoomFactor = MathF.Pow(1.1f, delta / 120f);
        float newScale = Math.Clamp(_mapScale * zoomFactor, SCALE_MIN, SCALE_MAX);
        float ratio = newScale / _mapScale;

        float cx = (float)(point.Position.X * _density) - _canvasSize.Width / 2f;
        float cy = (float)(point.Position.Y * _density) - _canvasSize.Height / 2f;
        // Keeps the point under the cursor fixed: offset 0, cx 100, ratio 1.1 gives 100*(1-1.1) =
        // -10; at a zoom limit the ratio is 1 and the offsets stay.
        _mapOffsetX = _mapOffsetX * ratio + cx * (1 - ratio);
        _mapOffsetY = _mapOffsetY * ratio + cy * (1 - ratio);
        _mapScale = newScale;
        mapCanvas.InvalidateSurface();
        e.Handled = true;
    }
}
