/*
 * Drives a product lookup screen. Barcodes from the scanner service or the on-screen keypad, and
 * name searches, are turned into SQL text sent through Calriren.client. The rows come back later
 * through OnMsgReceived, which fills either the single-product fields or the Products list. Taking
 * a photo saves the camera image to the cache folder, passes source and target paths to the crop
 * page through CropNavigationData, and waits for a CropResultMessage before showing a preview and
 * uploading. The constructor wires the scanner events and message handling, and Cleanup unwires
 * them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MauiOrder.Services;
using System.Collections.ObjectModel;

namespace MauiOrder.ViewModels;

public partial class OrderProductViewModel : BaseViewModel
{
    /// <summary>
    /// The constructor subscribes to this service's events; Cleanup removes the BarcodeReceived
    /// handler and disconnects.
    /// </summary>
    private readonly IBarcodeScannerService _scanner;

    // 바코드
    [ObservableProperty] private string _barcodeInput = "";

    // 이름 검색
    [ObservableProperty] private string _searchText = "";

    // 제품 코드
    [ObservableProperty] private string _productCode = "";

    // 제품 이름
    [ObservableProperty] private string _productName = "";

    // 구분
    [ObservableProperty] private string _productKug = "";

    // 단위
    [ObservableProperty] private string _productUnit = "";

    // Bar
    [ObservableProperty] private string _productBar = "";

    // 제품 단가
    [ObservableProperty] private string _productJum = "";

    // 도매
    [ObservableProperty] private string _productBulk = "";

    // 비고
    [ObservableProperty] private string _productBigo = "";

    // 사진
    [ObservableProperty] private ImageSource? _imageSrc;
    /// <summary>
    /// HasImage and NoImage are always assigned as an opposite pair, so the view can switch between
    /// the preview and the placeholder.
    /// </summary>
    [ObservableProperty] private bool _hasImage = false;
    [ObservableProperty] private bool _noImage  = true ;

    // 검색 결과 목록
    public ObservableCollection<ProductRow> Products { get; } = new();

    // 상태
    [ObservableProperty] private bool _scannerConnected = false;

    /// <summary>
    /// Read by OnMsgReceived to find the local file once a download finishes. DownloadImage,
    /// TryShowLocalImage and ApplyCropResultAsync each set it.
    /// </summary>
    private string _iImage = "";       // 다운로드 중인 이미지 이름

    public OrderProductViewModel(IBarcodeScannerService scanner)
    {
        Title    = "상품 관리";
        _scanner = scanner;

        _scanner.BarcodeReceived += OnBarcodeReceived;
        // Mirrors the scanner's connection state into ScannerConnected for binding.
        _scanner.ConnectionChanged += b => ScannerConnected = b;

        RegisterMsg();
        // Not awaited; the outcome reaches the view only through ConnectionChanged.
        _scanner.ConnectAsync();
    }

    private void OnBarcodeReceived(string barcode)
    {
        // The scanner event can arrive off the UI thread, and the search changes bound properties
        // and the Products collection, so the work is marshalled to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BarcodeInput = barcode;
            RunBarcodeSearch(barcode);
            BarcodeInput = "";
        });
    }

    // ── 바코드 완료 (키패드 ENT 또는 엔터키) ─────────
    [RelayCommand]
    private void BarcodeCompleted()
    {
        // Blank or whitespace-only input is ignored and left in the box.
        if (!string.IsNullOrWhiteSpace(BarcodeInput))
        {
            RunBarcodeSearch(BarcodeInput.Trim());
            BarcodeInput = "";
        }
    }

    // ── 키패드 입력 ──────────────────────────────────
    [RelayCommand]
    private void Keypad(string key)
    {
        // "⌫" drops the last character, so "123" becomes "12" and an empty input stays empty.
        // "ENT" runs the search, and any other key text is appended.
        switch (key)
        {
            case "⌫":
                if (BarcodeInput.Length > 0)
                    BarcodeInput = BarcodeInput[..^1];
                break;
            case "ENT":
                BarcodeCompleted();
                break;
            default:
                BarcodeInput += key;
                break;
        }
    }

    // ── 이름으로 검색 ────────────────────────────────
    [RelayCommand]
    private void SearchByName()
    {
        string keyword = SearchText.Trim();
        // An empty keyword returns without touching StatusMsg or the current list.
        if (string.IsNullOrEmpty(keyword)) return;

        // scode/sname, kug, unit, bar, jum, bulk
        string sql = "select scode, sname, kug, unit, bar, jum, bulk";
        sql += " from sang";
        // Single quotes are doubled, so a keyword O'Neil is placed in the literal as O''Neil.
        sql += $" where sname like '%{keyword.Replace("'", "''")}%'";
        sql += " order by scode limit 50";

        // The call only reports whether the request went out, and it is false when client is null.
        // Rows arrive later in OnMsgReceived, where "product" and "list" from this tag pick
        // ParseProductList.
        bool ok = Calriren.client?.SQL(sql, 50, "product:list") == true;
        if (!ok) { StatusMsg = ">>> 서버 접속 안됨 <<<"; return; }
        StatusMsg = $"검색: {keyword}";
    }

    private void RunBarcodeSearch(string bar)
    {
        // Old results are cleared first, so a query that returns no row leaves the screen empty
        // instead of showing the previous product.
        Products.Clear();
        ClearProductInfo();

        // scode: 5자리 숫자면 코드, 아니면 바코드
        string field = bar.Length == 5 && bar.All(char.IsDigit) ? "scode" : "bar";

        string sql = "select scode, sname, kug, unit, bar, jum, bulk, bigo";
        sql += " from sang";
        sql += $" where {field} = '{bar.Replace("'", "''")}'";
        sql += " limit 1";

        // The "barcode" part of this tag routes the reply to ParseProductOne.
        bool ok = Calriren.client?.SQL(sql, 1, "product:barcode") == true;
        if (!ok) { StatusMsg = ">>> 서버 접속 안됨 <<<"; return; }
        StatusMsg = $"조회: {bar}";
    }

    private void ClearProductInfo()
    {
        ProductCode = ProductName = ProductKug = ProductUnit = "";
        ProductBar = ProductJum = ProductBulk = ProductBigo = "";
        ImageSrc  = null;
        HasImage  = false;
        NoImage   = true;
    }

    // ── 사진 촬영 ────────────────────────────────────
    [RelayCommand]
    private async Task TakePhotoAsync()
    {
        // The photo's file name and the upload both depend on ProductCode, so a product must be
        // loaded first.
        if (string.IsNullOrWhiteSpace(ProductCode))
        {
            await AlertAsync("알림", "상품 코드를 먼저 조회하세요.", "확인");
            return;
        }

        var status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted) { StatusMsg = "카메라 권한이 필요합니다"; return; }

        try
        {
            StatusMsg = "카메라 실행 중...";
            var photo = await MediaPicker.Default.CapturePhotoAsync();
            if (photo == null) { StatusMsg = ""; return; }

            // 원본을 임시로 저장 (Cache 폴더)
            string imgDir  = Lorroren.GetImageDir("SANG");
            // Code "42" gives "s00042_m000.jpg"; the code is padded to five digits.
            string imgName = $"s{ProductCode.PadLeft(5,'0')}_m000.jpg";
            string imgPath = Path.Combine(imgDir, imgName);

            // The time stamp down to hundredths of a second keeps consecutive captures from
            // sharing a cache file.
            string tempPath = Path.Combine(FileSystem.CacheDirectory,
                                $"crop_src_{DateTime.Now:HHmmssff}.jpg");
            using (Stream s = await photo.OpenReadAsync())
            using (FileStream fs = File.Create(tempPath))
                await s.CopyToAsync(fs);

            // 크롭 페이지로 전달
            CropNavigationData.SourcePath = tempPath;
            CropNavigationData.TargetPath = imgPath;

            // 결과 수신 대기
            WeakReferenceMessenger.Default.Register<CropResultMessage>(this, (_, msg) =>
            {
                // 명시적 참조 해제
                WeakReferenceMessenger.Default.Unregister<CropResultMessage>(this);

                // Not awaited, so the messenger callback returns at once while the preview and
                // upload continue.
                _ = ApplyCropResultAsync(msg.Value, imgPath, tempPath);
            });

            // 페이지 이동
            StatusMsg = "";
            await Shell.Current.GoToAsync("CropPage");
        }
        catch (Exception ex)
        {
            StatusMsg = "";
            await AlertAsync("오류", $"사진 촬영 오류: {ex.Message}", "확인");
        }
    }

    // 크롭 결과 처리 (비동기 분리)
    private async Task ApplyCropResultAsync(string? croppedPath,
                                            string imgPath, string tempPath)
    {
        // 원본 임시 파일 정리
        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

        // A null path means the crop page produced no file.
        if (croppedPath == null) { StatusMsg = "촬영 취소"; return; }

        long fsz = new FileInfo(croppedPath).Length;
        // A zero-length file is treated as a failed crop.
        if (fsz < 1) { StatusMsg = "크롭 저장 실패"; return; }

        // 미리보기 표시
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ImageSrc  = ImageSource.FromFile(croppedPath);
            HasImage  = true;
            NoImage   = false;
            _iImage   = Path.GetFileName(croppedPath);
        });

        // 서버 업로드
        if (!int.TryParse(ProductCode, out int scode)) return;
        bool ok = Calriren.client?.SangUp(scode, "m000", croppedPath, fsz, "product:photo") ?? false;
        await MainThread.InvokeOnMainThreadAsync(() =>
            StatusMsg = ok ? $"사진 저장 완료: {ProductName}" : ">>> 서버 접속 안됨 <<<");
    }


    // ── 이미지 다운로드 ───────────────────────────────
    [RelayCommand]
    private void DownloadImage()
    {
        if (string.IsNullOrWhiteSpace(ProductCode)) return;
        // The name carries no extension; OnMsgReceived passes it to Lorroren.GetSangImagePath when
        // the download finishes.
        _iImage = $"s{ProductCode.PadLeft(5,'0')}_m000";

        bool ok = Calriren.client?.SangDown(ProductCode, "m000", "product:img") ?? false;
        StatusMsg = ok ? $"다운로드 중: {_iImage}" : ">>> 서버 접속 안됨 <<<";
    }

    // ── 메시지 수신 ───────────────────────────────────
    protected override void OnMsgReceived(string gu, string msg)
    {
        // Only SQL replies and "<down>" notifications are handled; everything else is ignored.
        if (gu != "SQL" && gu != "<down>") return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (gu == "<down>")
            {
                string[] p = msg.Split(':');
                // The first ':' field of a download message must be "product" for this screen to
                // react.
                if (p[0] == "product")
                {
                    string local = Lorroren.GetSangImagePath(_iImage);
                    if (File.Exists(local))
                    {
                        ImageSrc = ImageSource.FromFile(local);
                        HasImage = true;
                        NoImage  = false;
                        StatusMsg = $"다운로드 완료: {_iImage}";
                    }
                }
                return;
            }

            // A reply needs at least five parts. parts[1] holds the request tag, and parts[3] and
            // parts[4] are passed on as cnt and data.
            string[] parts = msg.Split(Calriren.cx);
            if (parts.Length < 5) return;

            string[] cmd = parts[1].Split(':');
            if (cmd[0] != "product") return;

            string sub = cmd[1];
            if (sub == "barcode")
                ParseProductOne(parts[3], parts[4]);
            else if (sub == "list")
                ParseProductList(parts[3], parts[4]);
        });
    }

    // 단건 파싱
    private void ParseProductOne(string cnt, string data)
    {
        ClearProductInfo();

        string[] rows = data.Split(Calriren.cx3);
        // The rows are split by cx3, and the first and last pieces are skipped; each remaining row
        // is split into fields by cx2.
        for (int i = 1; i < rows.Length - 1; i++)
        {
            string[] f = rows[i].Split(Calriren.cx2);
            // Rows with fewer than seven fields are skipped, and an eighth field, when present,
            // becomes ProductBigo.
            if (f.Length < 7) continue;

            ProductCode = Calriren.CalrirenNull(f[0]);
            ProductName = Calriren.CalrirenNull(f[1]);
            ProductKug  = Calriren.CalrirenNull(f[2]);
            ProductUnit = Calriren.CalrirenNull(f[3]);
            ProductBar  = Calriren.CalrirenNull(f[4]);
            // "#,0.##" adds group separators and up to two decimals, so 1234.5 shows as "1,234.5"
            // under an en-US culture.
            ProductJum  = Calriren.ToDecimal(f[5]).ToString("#,0.##");
            ProductBulk = Calriren.ToDecimal(f[6]).ToString("#,0.##");
            ProductBigo = f.Length > 7 ? Calriren.CalrirenNull(f[7]) : "";

            StatusMsg = $"{ProductCode} {ProductName}";

            // 로컬 이미지 표시
            TryShowLocalImage();
            // Only the first usable row is applied.
            break;
        }

        // An empty ProductCode after the loop means no row had enough fields.
        if (string.IsNullOrEmpty(ProductCode))
            StatusMsg = "상품을 찾을 수 없습니다";
    }

    // 목록 파싱
    private void ParseProductList(string cnt, string data)
    {
        Products.Clear();

        string[] rows = data.Split(Calriren.cx3);
        for (int i = 1; i < rows.Length - 1; i++)
        {
            string[] f = rows[i].Split(Calriren.cx2);
            // Six fields are required. Fields 2 and 4 are not used, and Stock is filled from the
            // sixth field.
            if (f.Length < 6) continue;

            Products.Add(new ProductRow
            {
                Code  = Calriren.CalrirenNull(f[0]),
                Name  = Calriren.CalrirenNull(f[1]),
                Unit  = Calriren.CalrirenNull(f[3]),
                Stock = Calriren.ToDecimal(f[5]).ToString("#,0.##"),
            });
        }

        StatusMsg = $"검색결과 {Products.Count}건";
    }

    private void TryShowLocalImage()
    {
        if (string.IsNullOrEmpty(ProductCode)) return;
        string imgName = $"s{ProductCode.PadLeft(5,'0')}_m000";
        string path    = Lorroren.GetSangImagePath(imgName);
        // Set even when no local file exists, so a later download completion looks up this same
        // name.
        _iImage = imgName;

        if (File.Exists(path))
        {
            ImageSrc = ImageSource.FromFile(path);
            HasImage = true;
            NoImage  = false;
            return;
        }

        ImageSrc = null;
        HasImage = false;
        NoImage  = true;
    }

    [RelayCommand]
    private void SelectProduct(ProductRow? row)
    {
        if (row == null) return;
        // 목록의 코드는 숫자 그대로 오므로 5자리로 맞춰 코드 조회
        RunBarcodeSearch(row.Code.PadLeft(5, '0'));
    }

    [RelayCommand]
    private async Task GoBack()
    {
        // ".." pops this page off the Shell navigation stack.
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Reverses the constructor's setup. DisconnectAsync is not awaited, and the ConnectionChanged
    /// lambda stays attached.
    /// </summary>
    public void Cleanup()
    {
        _scanner.BarcodeReceived -= OnBarcodeReceived;
        _scanner.DisconnectAsync();
        UnregisterMsg();
    }
}
