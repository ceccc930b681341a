using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.Messaging;
using MauiOrder.Services;
using MauiOrder.ViewModels;
using MauiOrder.Views;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Xunit;

namespace MauiOrder.Tests;

// Job 13: the settings screen.
public class SettingsTests
{
    private static async Task<(AppSession, SettingsViewModel)> OpenSettings()
    {
        var s = await AppSession.StartAsync();
        await s.Run(() => Lorroren.SetCalriren("DATABASE", "USER", "kim"));
        await s.Press("설정");
        await s.Until(() => s.CurrentPage is SettingsPage);
        return (s, await s.Run(() => (SettingsViewModel)s.CurrentPage.BindingContext));
    }

    [Fact]
    public async Task Save_StoresValuesRebuildsClientOnNewAddressAndGoesBack()
    {
        var (s, vm) = await OpenSettings();
        await using var _ = s;
        using var listener = AppSession.Listen(out int port);
        var oldClient = Calriren.client;

        Assert.Equal("kim", vm.DefaultUser);
        Assert.Equal("127.0.0.1", vm.ServerIp);
        await s.Run(() => { vm.ServerPort = port.ToString(); vm.DefaultStorage = "7"; });
        await s.Run(() => vm.SaveCommand.ExecuteAsync(null));

        Assert.Equal(port.ToString(), Lorroren.GetCalriren("TCP-SERVER", "PORT", ""));
        Assert.Equal("7", Lorroren.GetCalriren("DATABASE", "Storage", ""));
        Assert.NotSame(oldClient, Calriren.client);
        using var accepted = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await s.Until(() => s.CurrentPage is LoginPage);
    }

    [Fact]
    public async Task ConnectionTest_ReportsSuccessAndFailure()
    {
        var (s, vm) = await OpenSettings();
        await using var _ = s;
        using var listener = AppSession.Listen(out int port);

        await s.Run(() => vm.ServerPort = port.ToString());
        await s.Run(() => vm.TestConnectionCommand.ExecuteAsync(null));
        Assert.StartsWith("✅ 연결 성공", vm.ConnectionStatus);

        listener.Stop();
        await s.Run(() => vm.TestConnectionCommand.ExecuteAsync(null));
        Assert.StartsWith("❌ 연결 실패", vm.ConnectionStatus);
    }

    [Fact]
    public async Task BleCommands_AnswerThatBleIsAndroidOnly()
    {
        var (s, vm) = await OpenSettings();
        await using var _ = s;
        await s.Run(() => vm.BleScanCommand.ExecuteAsync(null));
        Assert.Contains("Android에서만", vm.BleStatus);
        await s.Run(() => vm.BleDisconnectCommand.Execute(null));
        Assert.Equal("🔴 BLE 연결 해제됨", vm.BleStatus);
    }

    /// <summary>A feed on loopback serving update.json and one package.</summary>

    private sealed class Feed : IDisposable
    {
        private readonly HttpListener _http = new();
        public readonly byte[] Package = RandomNumberGenerator.GetBytes(200_000);
        public string Json = "";
        public string Url { get; }

        public Feed()
        {
            Url = $"http://127.0.0.1:{AppSession.FreePort()}/";
            _http.Prefixes.Add(Url);
            _http.Start();
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var ctx = await _http.GetContextAsync();
                    byte[] body = ctx.Request.Url!.AbsolutePath == "/update.json"
                        ? System.Text.Encoding.UTF8.GetBytes(Json) : Package;
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public string Sha => Convert.ToHexString(SHA256.HashData(Package));
        public void Dispose() => _http.Close();
    }

    private static async Task<string> CheckUpdate(Feed feed, string version, string sha, bool withUpdater)
    {
        string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MauiOrder.WinUpdate.exe");
        string argsFile = Path.Combine(Path.GetTempPath(), "updater-args-" + Guid.NewGuid().ToString("N"));
        feed.Json = $$"""{"version":"{{version}}","releaseNotes":"고침","packageId":"pkg.zip","sha256":"{{sha}}"}""";
        if (withUpdater)
        {
            File.WriteAllText(updater, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}'\n");
            File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        try
        {
            var (s, vm) = await OpenSettings();
            await using var _ = s;
            await s.Run(() => Lorroren.SetCalriren("UPDATE", "URL", feed.Url));
            s.Answers.Enqueue(true);
            await s.Run(() => vm.CheckUpdateCommand.ExecuteAsync(null));
            if (!withUpdater || vm.UpdateMessage.Length > 0) return vm.UpdateMessage;

            await s.Host.Quitted.WaitAsync(TimeSpan.FromSeconds(10));
            string package = Path.Combine(s.DataDir, "cache", "pkg.zip");
            Assert.Equal(feed.Package, File.ReadAllBytes(package));
            for (int i = 0; i < 100 && !File.Exists(argsFile); i++) await Task.Delay(50);
            var args = File.ReadAllLines(argsFile);
            Assert.Equal(package, args[0]);
            Assert.Equal("MauiOrder.WinUI.exe", args[2]);
            Assert.Equal(Environment.ProcessId.ToString(), args[3]);
            return "started";
        }
        finally
        {
            File.Delete(updater);
            File.Delete(argsFile);
        }
    }

    [Fact]
    public async Task UpdateCheck_LatestNewerWithoutUpdaterAndStartedUpdater()
    {
        using var feed = new Feed();
        Assert.Equal("✅ 최신 버전입니다.", await CheckUpdate(feed, "1.0.0", feed.Sha, false));
        Assert.Equal("❌ 업데이터 파일이 없습니다.", await CheckUpdate(feed, "9.1", feed.Sha, false));
        Assert.Equal("started", await CheckUpdate(feed, "9.1", feed.Sha, true));
    }

    [Fact]
    public async Task UpdateCheck_WrongSha256_ShowsError()
    {
        using var feed = new Feed();
        string message = await CheckUpdate(feed, "9.1", new string('0', 64), true);
        Assert.StartsWith("오류:", message);
    }
}

// Job 14: the crop screen.
public class CropTests
{
    /// <summary>Crops a 1600×1200 photo, orange on the left half and blue on the right.</summary>
    private static async Task<string?> Crop(string button, Action<SKCanvasView>? touch = null, byte orientation = 0)
    {
        string dir = Path.Combine(Path.GetTempPath(), "crop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string source = Path.Combine(dir, "photo.jpg");
        using (var bmp = new SKBitmap(1600, 1200))
        {
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.Blue);
                using var paint = new SKPaint { Color = SKColors.Orange };
                canvas.DrawRect(0, 0, 800, 1200, paint);
            }
            byte[] jpeg = bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
            // An Exif segment after the start marker, holding only the orientation tag.
            if (orientation != 0)
                jpeg = [.. jpeg[..2], 0xFF, 0xE1, 0, 34, .. "Exif\0\0II"u8, 42, 0, 8, 0, 0, 0,
                        1, 0, 0x12, 1, 3, 0, 1, 0, 0, 0, orientation, 0, 0, 0, 0, 0, 0, 0, .. jpeg[2..]];
            File.WriteAllBytes(source, jpeg);
        }
        CropNavigationData.SourcePath = source;
        CropNavigationData.TargetPath = Path.Combine(dir, "out", "s00001_1.jpg");

        await using var s = await AppSession.StartAsync();
        var results = new List<string?>();
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<CropResultMessage>(recipient, (_, m) => results.Add(m.Value));
        try
        {
            var page = await s.GoTo<CropPage>("CropPage");
            var view = await s.Run(() => page.FindByName<SKCanvasView>("cropCanvas"));
            bool shown = false;
            await s.Run(() =>
            {
                // The photo is loaded once a paint shows it (the canvas is black before).
                view.PaintSurface += (_, e) =>
                {
                    using var shot = SKBitmap.FromImage(e.Surface.Snapshot());
                    shown |= shot.GetPixel(e.Info.Width / 2, e.Info.Height / 2) != SKColors.Black;
                };
                view.InvalidateSurface();
            });
            await s.Until(() => shown);
            if (touch != null) await s.Run(() => touch(view));
            await s.Press(button);
            await s.Until(() => results.Count == 1 && s.CurrentPage is LoginPage);
            return results[0];
        }
        finally { WeakReferenceMessenger.Default.Unregister<CropResultMessage>(recipient); }
    }

    private static bool IsOrange(SKColor c) => c.Red > 200 && c.Green is > 120 and < 210 && c.Blue < 80;

    [Fact]
    public async Task Confirm_Writes600x450JpegOfTheFrameAndSendsItsPath()
    {
        string? path = await Crop("확인");
        Assert.Equal(CropNavigationData.TargetPath, path);
        using var saved = SKBitmap.Decode(path);
        Assert.Equal((600, 450), (saved.Width, saved.Height));
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(path).EncodedFormat);
        Assert.True(IsOrange(saved.GetPixel(10, 225)));
        Assert.False(IsOrange(saved.GetPixel(590, 225)));
    }

    [Fact]
    public async Task PinchAndDrag_MoveTheFrameOntoTheLeftHalf()
    {
        string? path = await Crop("확인", view =>
        {
            view.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(400, 300)));
            view.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Pressed, new SKPoint(600, 300)));
            view.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Moved, new SKPoint(500, 300)));
            view.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Released, new SKPoint(500, 300)));
            view.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, new SKPoint(-2000, 300)));
            view.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(-2000, 300)));
        });
        using var saved = SKBitmap.Decode(path);
        Assert.Equal((600, 450), (saved.Width, saved.Height));
        Assert.True(IsOrange(saved.GetPixel(10, 225)));
        Assert.True(IsOrange(saved.GetPixel(590, 225)));
    }

    [Fact]
    public async Task MirroredAndTurnedPhoto_IsCroppedUpright()
    {
        // Exif orientation 5 (transposed): the stored photo's left half is the upright top half.
        using var saved = SKBitmap.Decode(await Crop("확인", orientation: 5));
        Assert.True(IsOrange(saved.GetPixel(300, 20)));
        Assert.False(IsOrange(saved.GetPixel(300, 430)));
    }

    [Fact]
    public async Task Cancel_SendsNull() => Assert.Null(await Crop("취소"));
}

// Job 17: the Windows head's scanner service, as MauiProgram registers it.
public class ScannerServiceTests
{
    [Fact]
    public async Task ConnectScanAndDisconnect()
    {
        await using var s = await AppSession.StartAsync();
        var scanner = (MauiOrder.WinUI.HidBarcodeScannerService)
            s.Host.MauiApp.Services.GetRequiredService<IBarcodeScannerService>();
        var states = new List<bool>();
        var scans = new List<string>();
        scanner.ConnectionChanged += states.Add;
        scanner.BarcodeReceived += scans.Add;

        await scanner.ConnectAsync();
        scanner.OnBarcodeScanned("  12345\r\n");
        scanner.OnBarcodeScanned(" \t ");
        await scanner.DisconnectAsync();

        Assert.Equal(new[] { true, false }, states);
        Assert.Equal(new[] { "12345" }, scans);
        Assert.False(scanner.IsConnected);
    }
}

// Job 18: going to sleep runs the BLE disconnect command.
public class SleepTests
{
    [Fact]
    public async Task Sleep_DisconnectsTheBleScanner()
    {
        await using var s = await AppSession.StartAsync();
        var states = new List<bool>();
        BleScannerHub.ConnectionChanged += states.Add;
        try
        {
            await s.Run(() => BleScannerHub.NotifyConnected("BizOne", "AA:BB"));
            await s.Until(() => states.Count == 1);
            await s.Host.SleepAsync();
            await s.Until(() => states.Count == 2);
            Assert.Equal(new[] { true, false }, states);
            Assert.False(BleScannerHub.IsConnected);
        }
        finally { BleScannerHub.ConnectionChanged -= states.Add; }
    }
}
