/*
 * Shows one product's details and photo list. Two tagged server queries fetch them, and their
 * replies come back later through OnMsgReceived, which parses them into bindable properties and
 * ImageList. Setting the "scode" query parameter starts both queries; the image reply then selects
 * the first row, which shows the local copy if present and compares its size with the server size.
 * Download and upload replies are matched by a "sang" prefix and act on the file their tag names
 * (sang:<file name>); the shared _iImage and _iGu fields hold the last selected or created photo.
 * A new photo goes from capture to a temp file, the crop page and a crop result message, then to
 * local display and an upload once the client is connected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace MauiOrder.ViewModels;

[QueryProperty(nameof(ScodeParam), "scode")]
public partial class SangViewModel : BaseViewModel
{
    private readonly Services.IBarcodeScannerService _scanner;

    /// <summary>
    /// Computed rather than stored, so OnScodeParamChanged raises its change notice by hand; 7
    /// becomes "00007".
    /// </summary>
    public string ScodeStr => IScode.ToString("00000");
    public void UpdateZoom(double scale)
    {
        // Scales up to 1.05 count as unzoomed, so small pinch jitter around 1.0 shows no label;
        // 1.5 gives "🔍 1.5x", while 1.03 clears the text.
        IsZoomed = scale > 1.05;
        ZoomText = IsZoomed ? $"🔍 {scale:0.0}x" : "";
    }
    /// <summary>
    /// Only Windows and Android report true; every other platform gets false.
    /// </summary>
    public bool IsCameraSupported
        => DeviceInfo.Platform == DevicePlatform.WinUI
        || DeviceInfo.Platform == DevicePlatform.Android;

    // ── 기본 정보 ──
    [ObservableProperty] string _scodeParam = "";
    /// <summary>
    /// Parsed from ScodeParam and used in both queries, in new file names and to filter the parsed
    /// view rows.
    /// </summary>
    [ObservableProperty] int _iScode;
    [ObservableProperty] string _sangName = "";
    [ObservableProperty] string _kug = "";
    [ObservableProperty] string _unit = "";
    [ObservableProperty] string _jum = "";
    [ObservableProperty] string _bar = "";
    [ObservableProperty] string _cbo = "";
    [ObservableProperty] string _cjg = "";
    [ObservableProperty] string _cjj = "";
    [ObservableProperty] string _bulk = "";
    [ObservableProperty] string _bkxStr = "";
    [ObservableProperty] string _weight = "";
    [ObservableProperty] string _bigo = "";

    // ── 이미지 ──
    public ObservableCollection<SangImageRow> ImageList { get; } = [];
    [ObservableProperty] bool _hasNoMainImage = true;
    [ObservableProperty] SangImageRow _selectedImage;
    [ObservableProperty] ImageSource _mainImageSource;
    [ObservableProperty] bool _hasMainImage;
    /// <summary>
    /// Set when the selected photo has no local file or its local size differs from the server
    /// size.
    /// </summary>
    [ObservableProperty] bool _canDownload;   // 서버 파일 변경됨
    [ObservableProperty] string _zoomText = "";
    [ObservableProperty] bool _isZoomed;

    /// <summary>
    /// _iNo numbers the image rows, and new photos continue from it; _iGu and _iImage hold the
    /// group code and file name that the reply handlers and the camera flow read.
    /// </summary>
    int _iNo = 0;
    /// <summary>
    /// With this default, a product with no images gets m001 as its first photo's group code.
    /// </summary>
    string _iGu = "m000";
    string _iImage = "";

    // ── 카메라 ──
    [ObservableProperty] bool _isCameraActive;
    [ObservableProperty] bool _canSave;
    [ObservableProperty] double _saveButtonOpacity = 0.4;
    [ObservableProperty] string _cameraButtonText = "카메라";
    [ObservableProperty] string _cameraButtonColor = "#0288D1";

    // ── 하단 메시지 ──
    [ObservableProperty] string _bottomMsg = "";

    /// <summary>
    /// Registers for server messages here; Cleanup is the matching unregister.
    /// </summary>
    public SangViewModel(Services.IBarcodeScannerService scanner)
    {
        Title = "상품 조회";
        _scanner = scanner;
        RegisterMsg();
    }

    partial void OnScodeParamChanged(string value)
    {
        // Empty or non-numeric values are ignored, and the previous product stays on screen. Both
        // loads are sent without waiting, so their replies can arrive in either order.
        if (!string.IsNullOrEmpty(value) && int.TryParse(value, out var code))
        {
            IScode = code;
            OnPropertyChanged(nameof(ScodeStr));
            LoadSang();
            LoadImages();
        }
    }

    // ── 데이터 로드 ──
    void LoadSang()
    {
        string q = "select S.scode, S.sname, S.kug, S.unit, S.jum, S.bar";
        q += ", S.bulk, S.bkx, S.bky, S.bkz, S.weight, S.bigo";
        q += ", C.cbo, C.cjg, C.cjj, C.cno";
        // The left join takes the sangc row for Calriren.Storage only, so the C columns come back empty
        // when that storage has no row; the "sang:view" tag routes the reply back.
        q += " from sang S left join sangc C on S.scode = C.scode and C.cno = " + Calriren.Storage.ToString();
        q += " where S.scode = " + IScode.ToString();

        // With a null client the comparison yields null rather than false, so no message is shown
        // in that case.
        if (Calriren.client?.SQL(q, 1, "sang:view") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    void LoadImages()
    {
        string q = "select scode, gu, fname, fsz";
        q += " from img_sang";
        q += " where scode = " + IScode.ToString();
        q += " order by gu";

        if (Calriren.client?.SQL(q, 1, "sang:image") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    // ── 서버 응답 처리 ──
    protected override void OnMsgReceived(string gu, string msg)
    {
        // Handling is moved to the main thread because it changes bound properties and ImageList.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            switch (gu)
            {
                case "SQL":
                    {
                        // Parts are split by Calriren.cx: part 1 is the tag sent with the query, and
                        // parts 3 and 4 are the count and the row data. Replies with fewer than
                        // five parts, or whose tag does not start with "sang", are ignored.
                        var p = msg.Split(Calriren.cx);
                        if (p.Length < 5) break;
                        var pre = p[1].Split(':');
                        if (pre[0] != "sang") break;

                        switch (pre[1])
                        {
                            case "view":
                                ParseSangView(p[3], p[4]);
                                break;
                            case "image":
                                ParseImageView(p[3], p[4]);
                                break;
                        }
                        break;
                    }

                // The file shown is the one the tag names (sang:<file name>), read again from disk,
                // even if another row was selected while it downloaded.
                case "<down>":
                    if (msg.Split(':')[0] != "sang") break;
                    ShowImage(msg.Split(':')[1]);
                    break;

                case "<up>":
                    if (msg.Split(':')[0] != "sang") break;
                    string upName = msg.Split(':')[1];
                    BottomMsg = "업로드 완료: " + upName;
                    // 썸네일 갱신
                    var row = ImageList.FirstOrDefault(r => r.Fname == upName);
                    // The row is found by file name; nothing happens if no row matches.
                    row?.NotifyThumb();
                    break;
            }
        });
    }

    // ─────────────────────────────────────────
    // 서버 응답 파싱
    // ─────────────────────────────────────────
    void ParseSangView(string cnt, string data)
    {
        // Rows are split by Calriren.cx3 and fields by Calriren.cx2, and the first and last pieces are
        // skipped. Rows with fewer than 15 fields or another code are passed over, and if several
        // match, the last one wins.
        var ary = data.Split(Calriren.cx3);
        for (int i = 1; i < ary.Length - 1; i++)
        {
            var f = ary[i].Split(Calriren.cx2);
            if (f.Length < 15) continue;
            if (Calriren.Int32(f[0]) != IScode) continue;

            SangName = Calriren.CalrirenNull(f[1]);
            Kug = Calriren.CalrirenNull(f[2]);
            Unit = Calriren.CalrirenNull(f[3]);
            Jum = Calriren.CalrirenNull(f[4]);
            Bar = Calriren.CalrirenNull(f[5]);
            Bulk = Calriren.CalrirenFormat(f[6]);
            // Shown as three formatted values, for example "10 × 20 × 30".
            BkxStr = $"{Calriren.CalrirenFormat(f[7])} × {Calriren.CalrirenFormat(f[8])} × {Calriren.CalrirenFormat(f[9])}";
            Weight = Calriren.CalrirenFormat(f[10]);
            Bigo = Calriren.CalrirenNull(f[11]);
            Cbo = Calriren.CalrirenNull(f[12]);
            Cjg = Calriren.CalrirenFormat(f[13]);
            Cjj = Calriren.CalrirenFormat(f[14]);
        }
    }

    void ParseImageView(string cnt, string data)
    {
        // Clearing the list and resetting the counter makes a reload number its rows from 1 again;
        // a product with no photos then shows none, downloads none and gets m001 as its first.
        ImageList.Clear();
        _iNo = 0;
        _iGu = "m000";
        _iImage = "";
        MainImageSource = null;
        HasMainImage = false;
        HasNoMainImage = true;
        var ary = data.Split(Calriren.cx3);
        for (int i = 1; i < ary.Length - 1; i++)
        {
            var f = ary[i].Split(Calriren.cx2);
            // A row needs at least scode, gu and fname. A missing fsz becomes 0, which
            // SelectImageRow never reports as changed.
            if (f.Length < 3) continue;

            _iNo++;
            _iGu = Calriren.CalrirenNull(f[1]);
            _iImage = Calriren.CalrirenNull(f[2]);

            var row = new SangImageRow
            {
                No = _iNo,
                Gu = Calriren.CalrirenNull(f[1]),
                Fname = Calriren.CalrirenNull(f[2]),
                Fsz = Calriren.Int32(f.Length > 3 ? f[3] : "0"),
            };
            // Auto-selection below happens only when the very first data piece is a valid row; it
            // shows that image but leaves the row's IsSelected unset.
            ImageList.Add(row);

            // 첫 행 자동 선택
            if (i == 1) SelectImageRow(row);
        }
        // With no rows there is nothing to download; otherwise the auto-selection has set
        // CanDownload for the first row.
        if (ImageList.Count == 0) CanDownload = false;
        BottomMsg = $"이미지 {ImageList.Count}장";
    }

    // 행 선택
    [RelayCommand]
    void SelectImage(SangImageRow row)
    {
        // Clears IsSelected on every row so only this one is highlighted, and records its name and
        // group for download and for numbering new photos.
        if (row == null) return;
        // 이전 선택 해제
        foreach (var r in ImageList) r.IsSelected = false;
        row.IsSelected = true;
        _iImage = row.Fname;
        _iGu = row.Gu;
        SelectImageRow(row);
    }

    void SelectImageRow(SangImageRow row)
    {
        string path = Lorroren.GetSangImagePath(row.Fname);
        _iImage = row.Fname;

        // With a local file, its size is compared with the server size: local 120,000 against
        // server 118,500 enables download and reports both with thousands separators.
        if (File.Exists(path))
        {
            long localSz = new FileInfo(path).Length;
            bool isDiff = row.Fsz > 0 && localSz != row.Fsz;
            // The bytes are read once, and each stream request gets a new MemoryStream over them,
            // so the image source never keeps the file open.
            var bytes = File.ReadAllBytes(path);
            MainImageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
            HasMainImage = true;
            HasNoMainImage = false;
            CanDownload = isDiff;
            if (isDiff)
                BottomMsg = $"서버 파일 변경됨 (로컬:{localSz:#,0} / 서버:{row.Fsz:#,0})";
        }
        else
        {
            // With no local file, the placeholder is shown and download is enabled.
            MainImageSource = null;
            HasMainImage = false;
            HasNoMainImage = true;
            CanDownload = true;
            BottomMsg = "파일 없음: " + row.Fname;
        }
    }

    // 이미지 다운로드 & 표시
    void ShowImage(string fname)
    {
        if (string.IsNullOrEmpty(fname)) return;

        string path = Lorroren.GetSangImagePath(fname);

        if (!File.Exists(path))
        {
            BottomMsg = "파일 없음: " + path;
            return;
        }

        // 기존 이미지 핸들 해제
        MainImageSource = null;
        HasMainImage = false;

        // 새 바이트 배열로 생성
        var bytes = File.ReadAllBytes(path);

        // 해당 행 썸네일도 갱신
        var row = ImageList.FirstOrDefault(r => r.Fname == fname);

        // The new source is set in a later main-thread action, after the cleared state above. That
        // action also refreshes the row thumbnail and sends SangImageChangedMessage with the code
        // and file name.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MainImageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
            HasMainImage = true;
            HasNoMainImage = false;
            CanDownload = false;
            BottomMsg = "다운로드 완료: " + fname;

            row?.NotifyThumb();
            // 이미지 교체 알림
            WeakReferenceMessenger.Default.Send(
                new SangImageChangedMessage(IScode, fname));
        });
    }

    // 다운로드 버튼
    [RelayCommand]
    void DownloadImage()
    {
        // Substring(1) drops the first character and keeps the rest as text, so "s00007_m001"
        // sends "00007" and "m001". Names without an underscore are ignored.
        if (string.IsNullOrEmpty(_iImage)) return;
        // 파일명 파싱: s00007_m001 → scode=7, gu=m001
        var parts = _iImage.Split('_');
        if (parts.Length < 2) return;
        string scode = parts[0].Substring(1);   // s 제거
        string gu = parts[1];

        BottomMsg = "다운로드 중: " + _iImage;

        // A null client and a false result both show the not-connected message; on success nothing
        // more shows until the "<down>" reply.
        if (!(Calriren.client?.SangDown(scode, gu, "sang:" + _iImage) ?? false))
            BottomMsg = ">>> 서버 접속 안됨 <<<";
    }

    // 카메라 활성화
    [RelayCommand]
    async Task ToggleCamera()
    {
        // Permission is requested on every tap, and a denial stops here with a message.
        var status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            BottomMsg = "카메라 권한이 필요합니다";
            return;
        }

        try
        {
            StatusMsg = "카메라 실행 중...";
            var photo = await MediaPicker.Default.CapturePhotoAsync();
            // A null photo means the capture was cancelled.
            if (photo == null) { StatusMsg = ""; return; }

            // 다음 gu: from the highest code listed, whichever row is selected (_iGu while none is)
            string lastGu = ImageList.Select(r => r.Gu).DefaultIfEmpty(_iGu).Max()!;
            int seq = int.TryParse(lastGu.Length >= 4 ? lastGu.Substring(1, 3) : "0", out var s) ? s : 0;
            // Keeps the first letter of that code and adds one to its three-digit number: "m003"
            // becomes "m004", giving "s00007_m004". A code shorter than four characters, or with a
            // non-numeric number, restarts at 001.
            string newGu = $"{lastGu[0]}{seq + 1:D3}";
            string fname = $"s{IScode:00000}_{newGu}";
            string savePath = Lorroren.GetSangImagePath(fname);
            // The time down to hundredths of a second gives each capture its own temp file name.
            string tempPath = Path.Combine(
                FileSystem.CacheDirectory,
                $"crop_src_{DateTime.Now:HHmmssff}.jpg");
            // 원본 임시 저장
            using (var stream = await photo.OpenReadAsync())
            using (var fs = File.Create(tempPath))
                await stream.CopyToAsync(fs);

            // CropNavigationData로 전달
            CropNavigationData.SourcePath = tempPath;
            // Both paths must be set on CropNavigationData before navigating, because the crop
            // page is reached only by route name.
            CropNavigationData.TargetPath = savePath;

            // 결과 수신 등록
            WeakReferenceMessenger.Default
                .Register<CropResultMessage>(this, (_, msg) =>
                {
                    // The handler is registered before navigating and unregisters itself on the
                    // first result, so one crop is applied once; the apply task is not awaited.
                    WeakReferenceMessenger.Default.Unregister<CropResultMessage>(this);
                    _ = ApplyCropResultAsync(msg.Value, newGu, fname, savePath, tempPath);
                });

            StatusMsg = "";
            await Shell.Current.GoToAsync(nameof(Views.CropPage));
        }
        catch (Exception ex)
        {
            // Errors from capture, copying or navigation end here, and the status line is cleared.
            BottomMsg = "카메라 오류: " + ex.Message;
            StatusMsg = "";
        }
    }
    /// <summary>
    /// Runs once per crop result. It deletes the temp original, checks the cropped file, updates
    /// the shared fields, adds the row and shows the image, then waits for a connection and
    /// uploads.
    /// </summary>
    async Task ApplyCropResultAsync(string? croppedPath,string newGu, string fname, string savePath, string tempPath)
    {
        // 원본 임시 파일 정리
        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

        // A null path means the crop was cancelled; nothing changes and numbering stays as it was.
        if (croppedPath == null)
        {
            BottomMsg = "촬영 취소";
            return;
        }

        // An empty result file stops here, before any field changes.
        long fsz = new FileInfo(croppedPath).Length;
        if (fsz < 1)
        {
            BottomMsg = "크롭 저장 실패";
            return;
        }

        // The fields are updated only after both checks, so a failed crop leaves _iGu, _iImage and
        // _iNo untouched.
        _iGu = newGu;
        _iImage = fname;
        _iNo++;

        // 메모리에 읽기 (파일 잠금 방지)
        var imgBytes = File.ReadAllBytes(croppedPath);

        // The row and the main image are set together on the main thread, and listeners are told
        // of the new file.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // ImageList 행 추가
            var row = new SangImageRow
            {
                No = _iNo,
                Gu = _iGu,
                Fname = fname,
                Fsz = fsz,
            };
            ImageList.Add(row);
            row.NotifyThumb();

            // 메인 이미지 표시
            MainImageSource = ImageSource.FromStream(() => new MemoryStream(imgBytes));
            HasMainImage = true;
            HasNoMainImage = false;
            CanDownload = false;

            WeakReferenceMessenger.Default.Send(
                new SangImageChangedMessage(IScode, fname));
        });

        // 서버 업로드 — 연결 대기
        await MainThread.InvokeOnMainThreadAsync(() =>
            BottomMsg = "서버 연결 확인 중...");

        // Polls every 300 ms for up to 15,000 ms, which is at most 50 checks; the photo is already
        // listed and shown while this waits.
        int elapsed = 0;
        while (!(Calriren.client?.IsConnected ?? false) && elapsed < 15000)
        {
            await Task.Delay(300);
            elapsed += 300;
        }

        // If still not connected, the photo stays in the list, and this method makes no further
        // upload attempt.
        if (!(Calriren.client?.IsConnected ?? false))
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                BottomMsg = ">>> 서버 접속 안됨 — 나중에 다시 시도하세요 <<<");
            return;
        }

        // SangUp only starts the transfer; completion is reported by the "<up>" reply handler. The
        // photo's own code is sent, since a row selected while this waited has changed _iGu.
        bool ok = Calriren.client?.SangUp(
            IScode, newGu, croppedPath, fsz, "sang:" + fname) ?? false;

        await MainThread.InvokeOnMainThreadAsync(() =>
            BottomMsg = ok ? "전송 중: " + fname : ">>> 서버 접속 안됨 <<<");


    }


    // 저장 버튼
    [RelayCommand]
    void SaveImage()
    {
    }

    // 뒤로 가기 버튼
    [RelayCommand]
    async Task GoBack()
    {
        // ".." returns to the previous page.
        await Shell.Current.GoToAsync("..");
    }
    /// <summary>
    /// Unregisters the server messages registered in the constructor; call it when leaving the
    /// page.
    /// </summary>
    public void Cleanup()
    {
        UnregisterMsg();
    }
}
