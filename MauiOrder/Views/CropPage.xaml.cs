/*
 * Loads a photo from the path in CropNavigationData, turns it upright by its EXIF orientation, and
 * lets the user place a fixed 4:3 frame over it on a Skia canvas. Each paint works out where the
 * image sits on the canvas and places the frame on the first paint. Touches drag or pinch the
 * frame within that image area and request a repaint. On confirm the frame is mapped back to
 * bitmap pixels, cropped, scaled to 600×450 and written as JPEG to the target path. A
 * CropResultMessage then carries that path, or null on cancel, before the page navigates back.
 */
using CommunityToolkit.Mvvm.Messaging;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace MauiOrder.Views;

public partial class CropPage : ContentPage
{
    /// <summary>
    /// The upright bitmap shared by painting, touch and saving. It is null until a load succeeds
    /// and again after the page disappears; painting and confirm return early while it is null.
    /// </summary>
    private SKBitmap? _sourceBitmap;
    /// <summary>
    /// Frame in canvas pixels. Empty means the next paint should place a fresh centered frame.
    /// </summary>
    private SKRect _cropRect      = SKRect.Empty;
    /// <summary>
    /// Area where the bitmap is drawn, set on every paint. Clamping, the size label and saving all
    /// convert between canvas and bitmap pixels through it.
    /// </summary>
    private SKRect _imageRect     = SKRect.Empty;

    private const float CROP_ASPECT = 4f / 3f;
    /// <summary>
    /// Smallest frame width, in canvas pixels, that a pinch can reach.
    /// </summary>
    private const float MIN_CROP_W  = 120f;

    /// <summary>
    /// Active pointers by touch id. The count decides whether a move pans (one pointer) or pinches
    /// (two or more).
    /// </summary>
    private readonly Dictionary<long, SKPoint> _touches = [];
    /// <summary>
    /// Gesture-start snapshots. Each move is computed from them, not from the previous move, so
    /// small errors do not build up.
    /// </summary>
    private SKPoint _panStartTouch  = SKPoint.Empty;
    private SKRect  _cropAtPanStart = SKRect.Empty;
    private float   _pinchStartDist;
    private float   _pinchStartW;
    private SKRect  _cropAtPinchStart = SKRect.Empty;

    public CropPage()
    {
        InitializeComponent();
    }

    // ── 로드 ──
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance, so a page shown again after OnDisappearing decodes the image
        // again.
        if (!string.IsNullOrEmpty(CropNavigationData.SourcePath))
            await LoadImageAsync(CropNavigationData.SourcePath);
    }

    private async Task LoadImageAsync(string path)
    {
        try
        {
            // Decoding runs off the UI thread. The codec is opened only to read the orientation;
            // the pixels are decoded separately.
            await Task.Run(() =>
            {
                _sourceBitmap?.Dispose();
                _sourceBitmap = null;

                // EXIF 방향 읽기 (SKCodec.EncodedOrigin 이 스마트폰 회전 정보를 가짐)
                SKEncodedOrigin origin = SKEncodedOrigin.TopLeft;
                using (var codec = SKCodec.Create(path))
                    origin = codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft;

                var raw = SKBitmap.Decode(path);
                // An unreadable file leaves _sourceBitmap null, so the canvas stays black.
                if (raw == null) return;

                _sourceBitmap = ApplyExifRotation(raw, origin);
            });

            // Clearing the frame makes the next paint fit a new one to the new image's size.
            _cropRect = SKRect.Empty;
            cropCanvas.InvalidateSurface();
        }
        catch (Exception) { }
    }

    /// <summary>EXIF 방향(origin 1-8)에 따라 비트맵을 회전/반전합니다.</summary>
    private static SKBitmap ApplyExifRotation(SKBitmap src, SKEncodedOrigin origin)
    {
        // An upright image is returned as is. In every other case the source is disposed and a new
        // bitmap is returned, so the caller keeps only the return value.
        if (origin is SKEncodedOrigin.TopLeft or SKEncodedOrigin.Default) return src; // 정상 방향 – 변경 없음

        // 회전각 (mirrored origins 4, 5 and 7 turn after their flip)
        float rot = origin switch
        {
            SKEncodedOrigin.RightTop    or SKEncodedOrigin.RightBottom => 90f,
            SKEncodedOrigin.BottomRight or SKEncodedOrigin.BottomLeft  => 180f,
            SKEncodedOrigin.LeftBottom  or SKEncodedOrigin.LeftTop     => 270f,
            _ => 0f,
        };

        // 가로 반전 (origin 2, 4, 5, 7)
        bool flipH = origin is SKEncodedOrigin.TopRight or SKEncodedOrigin.BottomLeft
                            or SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightBottom;

        if (rot == 0f && !flipH) return src;

        // A quarter turn swaps width and height. For example, 4000×3000 with RightTop gives a
        // 3000×4000 output.
        bool swap = rot == 90f || rot == 270f;
        int  outW = swap ? src.Height : src.Width;
        int  outH = swap ? src.Width  : src.Height;

        var dst    = new SKBitmap(outW, outH);
        using var canvas = new SKCanvas(dst);
        // The transforms apply to the drawn bitmap in reverse order: center it on the origin,
        // mirror it, rotate it, then move it to the output center. With 4000×3000 at 90°, source
        // corner (0,0) goes to (-2000,-1500), then (1500,-2000), then (3000,0), which is the
        // output's top-right.
        canvas.Translate(outW / 2f, outH / 2f);
        if (rot != 0f) canvas.RotateDegrees(rot);
        if (flipH)     canvas.Scale(-1, 1);
        canvas.Translate(-src.Width / 2f, -src.Height / 2f);
        canvas.DrawBitmap(src, 0f, 0f);
        src.Dispose();
        return dst;
    }

    // ── 그리기 ──
    private void OnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var info   = e.Info;
        canvas.Clear(SKColors.Black);

        if (_sourceBitmap == null) return;

        // Recomputed on every paint so the image keeps fitting the canvas if its size changes.
        _imageRect = CalcImageRect(info.Width, info.Height);
        canvas.DrawBitmap(_sourceBitmap, _imageRect);

        if (_cropRect == SKRect.Empty) InitCropRect();

        // Later draws go on top: dimming first, then border, thirds grid, corner marks and the
        // size label.
        DrawOverlay(canvas, info.Width, info.Height);
        DrawCropBorder(canvas);
        DrawGrid(canvas);
        DrawCornerHandles(canvas);
        DrawSizeLabel(canvas);
    }

    /// <summary>
    /// Fits the whole bitmap inside the canvas and centers it. For example, a 3000×4000 bitmap
    /// (aspect 0.75) on a 1080×1600 canvas (0.675) is wider in ratio, so it fills the width at
    /// 1080×1440 with y = 80.
    /// </summary>
    private SKRect CalcImageRect(int canvasW, int canvasH)
    {
        if (_sourceBitmap == null) return SKRect.Empty;

        float imgAspect    = (float)_sourceBitmap.Width  / _sourceBitmap.Height;
        float canvasAspect = (float)canvasW / canvasH;

        float dW, dH;
        if (imgAspect > canvasAspect)
        {
            dW = canvasW;
            dH = canvasW / imgAspect;
        }
        else
        {
            dH = canvasH;
            dW = canvasH * imgAspect;
        }

        float x = (canvasW - dW) / 2f;
        float y = (canvasH - dH) / 2f;
        return SKRect.Create(x, y, dW, dH);
    }

    /// <summary>
    /// Uses 85% of the image width at 4:3, or 85% of the height if that is too tall. On a 1080×1440
    /// image area this gives 918×688.5, centered.
    /// </summary>
    private void InitCropRect()
    {
        float w = _imageRect.Width  * 0.85f;
        float h = w / CROP_ASPECT;

        if (h > _imageRect.Height * 0.85f)
        {
            h = _imageRect.Height * 0.85f;
            w = h * CROP_ASPECT;
        }

        _cropRect = SKRect.Create(
            _imageRect.MidX - w / 2f,
            _imageRect.MidY - h / 2f,
            w, h);
    }

    /// <summary>
    /// Top and bottom bands span the full width. Side bands cover only the frame's height, so no
    /// area is dimmed twice.
    /// </summary>
    private void DrawOverlay(SKCanvas canvas, int w, int h)
    {
        using var paint = new SKPaint { Color = new SKColor(0, 0, 0, 170) };
        // 상
        canvas.DrawRect(SKRect.Create(0, 0, w, _cropRect.Top), paint);
        // 하
        canvas.DrawRect(SKRect.Create(0, _cropRect.Bottom, w, h - _cropRect.Bottom), paint);
        // 좌
        canvas.DrawRect(SKRect.Create(0, _cropRect.Top, _cropRect.Left, _cropRect.Height), paint);
        // 우
        canvas.DrawRect(SKRect.Create(_cropRect.Right, _cropRect.Top,
                                       w - _cropRect.Right, _cropRect.Height), paint);
    }

    private void DrawCropBorder(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            Color       = SKColors.White,
            StrokeWidth = 2f,
            Style       = SKPaintStyle.Stroke,
        };
        canvas.DrawRect(_cropRect, paint);
    }

    private void DrawGrid(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            Color       = new SKColor(255, 255, 255, 70),
            StrokeWidth = 0.8f,
        };
        // Two lines each way split the frame into thirds.
        float colW = _cropRect.Width  / 3f;
        float rowH = _cropRect.Height / 3f;
        for (int i = 1; i <= 2; i++)
        {
            canvas.DrawLine(_cropRect.Left + colW * i, _cropRect.Top,
                            _cropRect.Left + colW * i, _cropRect.Bottom, paint);
            canvas.DrawLine(_cropRect.Left,  _cropRect.Top  + rowH * i,
                            _cropRect.Right, _cropRect.Top  + rowH * i, paint);
        }
    }

    private void DrawCornerHandles(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            Color       = SKColors.White,
            StrokeWidth = 3.5f,
            Style       = SKPaintStyle.Stroke,
        };
        // Each corner draws two 28-pixel arms. The dx and dy signs point them along the frame's
        // edges, toward its inside.
        float L = 28f;
        void Corner(float x, float y, float dx, float dy)
        {
            canvas.DrawLine(x, y, x + dx * L, y, paint);
            canvas.DrawLine(x, y, x,           y + dy * L, paint);
        }
        Corner(_cropRect.Left,  _cropRect.Top,    1, 1);
        Corner(_cropRect.Right, _cropRect.Top,   -1, 1);
        Corner(_cropRect.Left,  _cropRect.Bottom, 1, -1);
        Corner(_cropRect.Right, _cropRect.Bottom, -1, -1);
    }

    private void DrawSizeLabel(SKCanvas canvas)
    {
        if (_sourceBitmap == null) return;
        // Uses the same canvas-to-bitmap scale as saving, so it shows the pixel size of the crop
        // before the 600×450 resize. For example, 918 canvas pixels across a 1080-wide display of
        // a 3000-pixel bitmap reads as 2550.
        float sx = _sourceBitmap.Width  / _imageRect.Width;
        float sy = _sourceBitmap.Height / _imageRect.Height;
        int rw = (int)(_cropRect.Width  * sx);
        int rh = (int)(_cropRect.Height * sy);
        string label = $"{rw} × {rh}";

        using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 140) };
        using var txtPaint = new SKPaint
        {
            Color     = SKColors.White,
            IsAntialias = true,
        };
        using var font = new SKFont(SKTypeface.Default, 13f);
        float tw = font.MeasureText(label);
        // The label is centered under the frame, with 6 pixels of padding on each side.
        float lx = _cropRect.MidX - tw / 2f - 6;
        float ly = _cropRect.Bottom + 4;
        canvas.DrawRect(SKRect.Create(lx, ly, tw + 12, 22), bgPaint);
        canvas.DrawText(label, lx + 6, ly + 15, SKTextAlign.Left, font, txtPaint);
    }

    // ── 터치 ──
    private void OnTouch(object? sender, SKTouchEventArgs e)
    {
        // Marking the event handled keeps the view delivering the rest of the gesture's events.
        e.Handled = true;
        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                _touches[e.Id] = e.Location;
                // The first pointer starts a pan and the second starts a pinch. A third pointer
                // records no new snapshot.
                if (_touches.Count == 1)
                {
                    _panStartTouch  = e.Location;
                    _cropAtPanStart = _cropRect;
                }
                else if (_touches.Count == 2)
                {
                    var pts         = _touches.Values.ToArray();
                    _pinchStartDist = SKPoint.Distance(pts[0], pts[1]);
                    _pinchStartW    = _cropRect.Width;
                    _cropAtPinchStart = _cropRect;
                }
                break;

            case SKTouchAction.Moved:
                _touches[e.Id] = e.Location;
                if (_touches.Count == 1)
                {
                    // The offset is measured from where the pan started, then the frame is clamped
                    // back inside the image.
                    float dx = e.Location.X - _panStartTouch.X;
                    float dy = e.Location.Y - _panStartTouch.Y;
                    _cropRect = SKRect.Create(
                        _cropAtPanStart.Left + dx,
                        _cropAtPanStart.Top  + dy,
                        _cropAtPanStart.Width,
                        _cropAtPanStart.Height);
                    ClampPosition();
                    cropCanvas.InvalidateSurface();
                }
                else if (_touches.Count >= 2)
                {
                    var pts  = _touches.Values.ToArray();
                    float d  = SKPoint.Distance(pts[0], pts[1]);
                    // A start distance under one pixel is skipped, which prevents dividing by
                    // almost zero.
                    if (_pinchStartDist >= 1f)
                    {
                        // For example, fingers moving from 200 to 300 apart scale a 600-wide frame
                        // to 900. On a 1080×1440 image area maxW is min(1080, 1920) = 1080, so it
                        // stays at 900×675. The frame is resized around its center from the start
                        // of the pinch.
                        float scale   = d / _pinchStartDist;
                        float newW    = _pinchStartW * scale;
                        float maxW    = Math.Min(_imageRect.Width,  _imageRect.Height * CROP_ASPECT);
                        newW          = Math.Clamp(newW, MIN_CROP_W, maxW);
                        float newH    = newW / CROP_ASPECT;
                        _cropRect     = SKRect.Create(
                            _cropAtPinchStart.MidX - newW / 2f,
                            _cropAtPinchStart.MidY - newH / 2f,
                            newW, newH);
                        ClampPosition();
                        cropCanvas.InvalidateSurface();
                    }
                }
                break;

            case SKTouchAction.Released:
            case SKTouchAction.Cancelled:
                _touches.Remove(e.Id);
                // When a pinch drops to one finger, the pan restarts from that finger and the
                // current frame, so the frame does not jump.
                if (_touches.Count == 1)
                {
                    var remaining = _touches.First();
                    _panStartTouch  = remaining.Value;
                    _cropAtPanStart = _cropRect;
                }
                break;
        }
    }

    /// <summary>
    /// Moves the frame, never resizes it, so its left and top stay between the image's left/top
    /// edges and those edges minus the frame size.
    /// </summary>
    private void ClampPosition()
    {
        if (_imageRect == SKRect.Empty) return;
        float x = Math.Clamp(_cropRect.Left, _imageRect.Left, _imageRect.Right  - _cropRect.Width);
        float y = Math.Clamp(_cropRect.Top,  _imageRect.Top,  _imageRect.Bottom - _cropRect.Height);
        _cropRect = SKRect.Create(x, y, _cropRect.Width, _cropRect.Height);
    }

    // ── 버튼 ──
    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // A null path tells the receiver that no image was produced.
        WeakReferenceMessenger.Default.Send(new CropResultMessage(null));
        await Shell.Current.GoToAsync("..");
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        if (_sourceBitmap == null) return;
        var targetPath = CropNavigationData.TargetPath;
        if (string.IsNullOrEmpty(targetPath)) return;

        try
        {
            // The values are copied before the background work, so the crop uses the frame exactly
            // as it was when the button was pressed.
            var bitmap = _sourceBitmap;
            var imageRect = _imageRect;
            var cropRect  = _cropRect;

            await Task.Run(() =>
            {
                // Converts canvas pixels to bitmap pixels.
                float scaleX = bitmap.Width  / imageRect.Width;
                float scaleY = bitmap.Height / imageRect.Height;

                // With imageRect at x 0, width 1080 over a 3000-pixel bitmap (scale about 2.78), a
                // frame left of 81 maps to 225. The edges are clamped to the bitmap and truncated
                // to whole pixels.
                int cropX = (int)Math.Max(0,  (cropRect.Left - imageRect.Left) * scaleX);
                int cropY = (int)Math.Max(0,  (cropRect.Top  - imageRect.Top)  * scaleY);
                int cropW = (int)Math.Min(bitmap.Width,  (cropRect.Right  - imageRect.Left) * scaleX) - cropX;
                int cropH = (int)Math.Min(bitmap.Height, (cropRect.Bottom - imageRect.Top)  * scaleY) - cropY;
                // If the area is under one pixel, the crop and the file write are skipped.
                if (cropW < 1 || cropH < 1) return;

                using var cropped = new SKBitmap(cropW, cropH);
                using (var g = new SKCanvas(cropped))
                    g.DrawBitmap(bitmap,
                        new SKRect(cropX, cropY, cropX + cropW, cropY + cropH),
                        new SKRect(0, 0, cropW, cropH));

                // 600 x 450 리사이즈
                using var resized = cropped.Resize(new SKImageInfo(600, 450), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                // Resize can return null; in that case nothing is written.
                if (resized == null) return;

                using var image  = SKImage.FromBitmap(resized);
                // JPEG quality 90.
                using var data   = image.Encode(SKEncodedImageFormat.Jpeg, 90);
                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // File.Create replaces any existing file at the target path.
                using var stream = File.Create(targetPath);
                data.SaveTo(stream);
            });

            // Sent after the background work has finished, then the page navigates back.
            WeakReferenceMessenger.Default.Send(new CropResultMessage(targetPath));
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // On failure the page stays open and shows the exception message.
            await DisplayAlertAsync("오류", "이미지 처리 실패: " + ex.Message, "확인");
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Releases the bitmap's pixels; OnAppearing decodes it again if the page returns.
        _sourceBitmap?.Dispose();
        _sourceBitmap = null;
    }
}
