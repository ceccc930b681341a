/*
 * Drives the storage-location screen from scanned or typed codes: each code is classified as a
 * location code or a product code, and the result either loads a location or assigns a product to
 * it. A location code sends two queries, one for the map point and one for the products stored
 * there. A product code highlights a row that is already listed, or else queries the server for
 * that product. Queries go out through Calriren.client with an "ordestorage:<marker>" tag, and replies
 * arrive later in OnMsgReceived, which uses the marker to route them to ParseLocation or ParseEvmelio
 * on the main thread. Map images are cached as files and downloaded on demand, and the load
 * finishes when a "<down>" message arrives. Cleanup undoes the subscriptions made in the
 * constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MauiOrder.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;

namespace MauiOrder.ViewModels;

public class ProductRow
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Stock { get; set; } = "";
}


public partial class OrderStorageViewModel : BaseViewModel
{
    /// <summary>
    /// Connected in the constructor and disconnected in Cleanup; its BarcodeReceived event is the
    /// hardware input path.
    /// </summary>
    readonly IBarcodeScannerService _scanner;

    // ── 바코드 입력 ───────────────────────────
    [ObservableProperty] string _barcodeInput = "";
    [ObservableProperty] bool _scannerConnected;

    // ── 보관위치 ──────────────────────────────
    [ObservableProperty] string _storageCode = "00-00-00-00";
    /// <summary>
    /// Gates SqlDataADD so that no product can be assigned before a location is set; only a
    /// successfully parsed location code sets it.
    /// </summary>
    [ObservableProperty] bool _hasStorage;
    [ObservableProperty] string _storageColor = "#37474F";

    /// <summary>
    /// Computed from StorageCode, so it has no change notification of its own; OnStorageCodeChanged
    /// raises it. Example: "01-02-03-04" becomes "01020304".
    /// </summary>
    public string StorageCodeCompact => (StorageCode ?? "").Replace("-", "");
    partial void OnStorageCodeChanged(string value)
        => OnPropertyChanged(nameof(StorageCodeCompact));
    partial void OnHasStorageChanged(bool value)
        => StorageColor = value ? "#30C6CF" : "#37474F";

    // ── 지도 ──────────────────────────────────
    [ObservableProperty] int _mapCode = 11;
    [ObservableProperty] bool _hasMapImage;
    [ObservableProperty] string _mapImagePath = "";
    /// <summary>
    /// Blocks a second map request while one is pending; it is cleared by the "&lt;down&gt;" reply
    /// or by ReloadMap.
    /// </summary>
    bool _mapDownloading;
    /// <summary>
    /// Name of the last requested map file, which TryLoadMapFile reads when the download reply
    /// arrives.
    /// </summary>
    string _mImage = "";

    /// <summary>
    /// Raised twice per location scan: once after the point is reset, and once after the reply is
    /// parsed.
    /// </summary>
    public event Action? MapPointChanged;
    [ObservableProperty] int _xx;
    [ObservableProperty] int _yy;

    // ── 목록 ──────────────────────────────────
    public ObservableCollection<StorageRow> Items { get; } = [];

    // ── 생성자 ────────────────────────────────
    public OrderStorageViewModel(IBarcodeScannerService scanner)
    {
        Title = "보관위치 관리";
        _scanner = scanner;
        _scanner.BarcodeReceived += OnBarcodeReceived;
        _scanner.ConnectionChanged += b => ScannerConnected = b;
        RegisterMsg();

        // Not awaited; the connection result is reported later through ConnectionChanged.
        _scanner.ConnectAsync();
        WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(this, (_, msg) => OnSangImageChanged(msg));

        // Uses the default MapCode, so a map can show before any location is scanned.
        TryShowLocalMap();
    }

    void OnSangImageChanged(SangImageChangedMessage msg)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var row in Items)
            {
                if (row.Scode == msg.Scode)
                {
                    // Keeps an image name the row already has, but still refreshes every matching
                    // row.
                    if (string.IsNullOrEmpty(row.Simage))
                        row.Simage = msg.Fname;

                    row.NotifyImage();
                }
            }
        });
    }

    void OnBarcodeReceived(string barcode)
    {
        // Scanner events may arrive off the UI thread, and this handler changes bound properties
        // and Items.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BarcodeInput = barcode;
            RunInput(barcode.Trim());
            BarcodeInput = "";
        });
    }

    // ── 바코드 완료 ───────────────────────────
    [RelayCommand]
    void BarcodeCompleted()
    {
        // Typed entry path; blank input is ignored and the entry is left unchanged.
        var bar = BarcodeInput.Trim();
        if (string.IsNullOrEmpty(bar))
            return;

        RunInput(bar);
        BarcodeInput = "";
    }

    // ── 입력 처리 ─────────────────────────────
    void RunInput(string bar)
    {
        // The location check runs first, so any 8-digit all-digit code is always taken as a
        // location and never as a product.
        if (TryParseStorageCode(bar, out var storage))
        {
            StorageCode = storage;
            HasStorage = true;
            StatusMsg = $"보관위치: {StorageCode}";
            SqlMap();
            SqlDataView();
        }
        else if (!BarCodeRead(bar))
        {
            // Only codes that match no listed row reach the server.
            SqlDataADD(bar);
        }
    }

    /// <summary>
    /// Examples: "01020304" becomes "01-02-03-04", and "01-02-03-04" is kept as is. The
    /// 11-character form checks only the dash positions, not the other characters.
    /// </summary>
    static bool TryParseStorageCode(string bar, out string storage)
    {
        storage = "";

        if (bar.Length == 8 && bar.All(char.IsDigit))
        {
            storage =
                $"{bar[..2]}-{bar.Substring(2, 2)}-{bar.Substring(4, 2)}-{bar.Substring(6, 2)}";
            return true;
        }

        if (bar.Length == 11 &&
            bar[2] == '-' && bar[5] == '-' && bar[8] == '-')
        {
            storage = bar;
            return true;
        }

        return false;
    }

    // ─────────────────────────────────────────
    bool BarCodeRead(string bar)
    {
        var found = false;
        // No early exit: every matching row is highlighted, and the status shows the last match.
        foreach (var row in Items)
        {
            if ((row.ScodeStr == bar || row.Scode.ToString() == bar))
            {
                found = true;
                row.Highlight();
                StatusMsg = $"[{row.Sname}] 상품바코드 확인 → {bar}";
            }
        }
        return found;
    }

    // ─────────────────────────────────────────
    void SqlMap()
    {
        // Clears the marker before the query so a stale point is not shown while waiting; if the
        // reply has no rows, the point stays at 0,0.
        Xx = 0;
        Yy = 0;
        MapPointChanged?.Invoke();

        var sql = "select bo, mcode, xx, yy";
        sql += " from location";
        sql += " where bo = '" + StorageCode.Replace("'", "''") + "'";

        // A null client yields null rather than false, so no status message is shown in that case.
        if (Calriren.client?.SQL(sql, 1, "ordestorage:location") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    // ─────────────────────────────────────────
    void SqlDataView()
    {
        // The list is emptied at once; the "evmelio" reply refills it.
        Items.Clear();

        var sql = "select S.scode, S.sname, S.kug, S.unit";
        sql += ", C.cno, C.cbo, C.cjg";
        // min(fname) reduces several images per product to one name, so each product forms one
        // group.
        sql += ", min(fname) AS fname";
        sql += $" from (sang S left join sangc C on S.scode = C.scode and C.cno = {Calriren.Storage})";
        sql += " left join img_sang F on S.scode = F.scode";
        sql += " where C.cbo = '" + StorageCode.Replace("'", "''") + "'";
        sql += " group by S.scode, S.sname, S.kug, S.unit, C.cno, C.cbo, C.cjg";
        sql += " order by S.sname, S.kug;";

        if (Calriren.client?.SQL(sql, 50, "ordestorage:evmelio") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    // ─────────────────────────────────────────
    void SqlDataADD(string bar)
    {
        if (!HasStorage)
        {
            StatusMsg = "보관위치를 먼저 입력하세요";
            return;
        }

        if (string.IsNullOrEmpty(bar)) return;

        var sql = "select S.scode, S.sname, S.kug, S.unit";
        sql += ", C.cno, C.cbo, C.cjg";
        sql += ", min(fname) AS fname";
        sql += $" from (sang S left join sangc C on S.scode = C.scode and C.cno = {Calriren.Storage})";
        sql += " left join img_sang F on S.scode = F.scode";

        // Five digits are matched as the product code, for example "12345" gives "where S.scode =
        // 12345"; anything else is matched against S.bar.
        if (bar.Length==5 && bar.All(char.IsDigit))
        {
            sql += " where S.scode = " + bar;
        }
        else
        {
            sql += " where S.bar = '" + bar.Replace("'", "''") + "'";
        }
        sql += " group by S.scode, S.sname, S.kug, S.unit, C.cno, C.cbo, C.cjg";
        sql += " order by S.sname, S.kug;";

        if (Calriren.client?.SQL(sql, 1, "ordestorage:add") == false)
        {
            StatusMsg = ">>> 서버 접속 안됨 <<<";
            return;
        }
        // Only means the query was sent; the assignment itself happens in ParseEvmelio when the "add"
        // reply arrives.
        StatusMsg = $"상품 조회: {bar}";
    }

    // ─────────────────────────────────────────
    [RelayCommand]
    void DeleteItem(StorageRow? row)
    {
        if (row == null)
            return;

        // Clears the location on the server for this product and Sn pair; the row is removed
        // locally only when EXEC returns true.
        string sql = "update sangc set cbo = ''";
        sql += $" where scode = {row.Scode}";
        sql += $" and cno = {row.Sn}";

        if (Calriren.client?.EXEC("보관위치삭제", "sang", sql, "ordestorage:x") == true)
        {
            Items.Remove(row);
            StatusMsg = $"삭제: [{row.Sname}]";
            return;
        }
        StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    /// <summary>
    /// Writes the current StorageCode as it is when the reply arrives, not when the code was
    /// scanned; on failure the row keeps its old Bo and no status is set.
    /// </summary>
    void SendADD(StorageRow row)
    {
        string sql = "update sangc set cbo = '" + StorageCode.Replace("'", "''") + "'";
        sql += $" where scode = {row.Scode}";
        sql += $" and cno = {row.Sn}";

        if (Calriren.client?.EXEC("보관위치설정", "sang", sql, "ordestorage:a") == true)
            row.Bo = StorageCode;
    }

    // ─────────────────────────────────────────
    protected override void OnMsgReceived(string gu, string msg)
    {
        // All other message kinds are left to other screens.
        if (gu != "SQL" && gu != "<down>") return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // ─────────────────────────────
            // 지도 파일 다운로드 완료
            // ─────────────────────────────
            if (gu == "<down>")
            {
                // The key is the text before the first colon, which matches the tag passed to
                // MapDown.
                var key = msg.Split(':')[0];
                if (key == "orderstorage-map")
                {
                    _mapDownloading = false;
                    TryLoadMapFile();
                }
                return;
            }

            // ─────────────────────────────
            // msg 구조 = alias:marker:cnt:data
            // ─────────────────────────────
            var p = msg.Split(Calriren.cx);
            // Replies split into fewer than five parts are dropped; p[1] carries the tag passed to
            // SQL.
            if (p.Length < 5) return;

            var cnt = p[3];
            var data = p[4];   // 데이터 body

            var t1 = p[1].Split(':'); // alias:marker
            // Ignores replies that belong to other screens, which share the same message stream.
            if (t1[0] != "ordestorage") return;

            var marker = t1[1];

            switch (marker)
            {
                case "location":
                    ParseLocation(cnt, data);
                    break;
                case "evmelio":
                    ParseEvmelio(cnt, data, false);
                    break;
                case "add":
                    ParseEvmelio(cnt, data, true);
                    break;
            }
        });
    }

    void ParseLocation(string cnt, string data)
    {
        var rows = data.Split(Calriren.cx3);

        // The first and last parts are skipped, so rows lie between them. If several rows come
        // back, the last one sets the point.
        for (int r = 1; r < rows.Length - 1; r++)
        {
            var col = rows[r].Split(Calriren.cx2);
            if (col.Length < 4)
                continue;

            // The columns follow the select list: bo, mcode, xx, yy. A location on another map
            // shows that map (from the local file, or downloaded).
            Xx = Calriren.Int32(col[2]);
            Yy = Calriren.Int32(col[3]);
            int mcode = Calriren.Int32(col[1]);
            if (mcode > 0 && mcode != MapCode)
            {
                MapCode = mcode;
                TryShowLocalMap();
            }
        }

        MapPointChanged?.Invoke();
    }

    void ParseEvmelio(string cnt, string data, bool append)
    {
        // An "evmelio" reply replaces the list, while an "add" reply appends to it.
        if (!append)
            Items.Clear();

        var rows = data.Split(Calriren.cx3);

        for (int r = 1; r < rows.Length - 1; r++)
        {
            var c = rows[r].Split(Calriren.cx2);

            // Rows with fewer than seven columns are skipped; the eighth column, the image name,
            // is optional.
            if (c.Length >= 7)
            {
                var row = new StorageRow
                {
                    Scode = Calriren.Int32(c[0]),
                    Sname = Calriren.CalrirenNull(c[1]),
                    Kug = Calriren.CalrirenNull(c[2]),
                    Unit = Calriren.CalrirenNull(c[3]),
                    Sn = Calriren.Int32(c[4]),
                    Bo = Calriren.CalrirenNull(c[5]),
                    Cjg = Calriren.ToDecimal(c[6]),
                    Simage = c.Length > 7 ? Calriren.CalrirenNull(c[7]) : ""
                };

                // Only for "add" replies: a product whose location differs from the current one is
                // assigned to it.
                if (append && row.Bo != StorageCode)
                    SendADD(row);

                Items.Add(row);
            }
        }

        StatusMsg = $"보관위치 [{StorageCode}] 상품 {Items.Count}종";
    }

    // ─────────────────────────────────────────
    void TryShowLocalMap()
    {
        // The name is zero-padded to two digits, for example MapCode 5 gives "map05.jpg" and 11
        // gives "map11.jpg".
        _mImage = $"map{MapCode:00}.jpg";

        var path = Path.Combine(Lorroren.GetImageDir("MAP"), _mImage);
        if (File.Exists(path))
        {
            MapImagePath = path;
            HasMapImage = true;
        }
        else
        {
            DownloadMapImage(MapCode);
        }
    }

    void DownloadMapImage(int mcode)
    {
        if (_mapDownloading)
            return;

        _mImage = $"map{mcode:00}.jpg";
        StatusMsg = "지도 다운로드: " + _mImage;

        // The tag comes back in the "<down>" message; the pending flag is set only when the
        // request is accepted.
        var ok = Calriren.client?.MapDown($"{mcode:00}", "", $"orderstorage-map:{mcode}");
        if (ok == true)
            _mapDownloading = true;
        else
            StatusMsg = ">>> 지도 다운로드 실패 <<<";
    }

    void TryLoadMapFile()
    {
        var path = Path.Combine(Lorroren.GetImageDir("MAP"), _mImage);
        if (File.Exists(path))
        {
            // Resetting before setting makes the bindings see a change even when the path string
            // is the same after a redownload.
            MapImagePath = "";
            HasMapImage = false;
            MapImagePath = path;
            HasMapImage = true;
            StatusMsg = "지도 로드 완료: " + _mImage;
        }
        else
        {
            StatusMsg = "지도 파일 없음: " + _mImage;
        }
    }

    [RelayCommand]
    void ReloadMap()
    {
        // 기존 이미지 초기화 후 강제 재다운로드
        var path = Path.Combine(Lorroren.GetImageDir("MAP"), $"map{MapCode:00}.jpg");
        try
        {
            // Deleting the cached file makes the later load use the fresh download rather than the
            // old image.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            StatusMsg = "파일 삭제 오류: " + ex.Message;
            return;
        }

        MapImagePath = "";
        HasMapImage = false;
        // Cleared so DownloadMapImage is not blocked by a request that is still pending.
        _mapDownloading = false;
        StatusMsg = $"지도 재다운로드: map{MapCode:00}.jpg";
        DownloadMapImage(MapCode);
    }

    // ─────────────────────────────────────────
    [RelayCommand]
    async Task OpenSang(object? param)
    {
        int scode;
        // Accepts an int or any value whose text parses as one; anything else is ignored.
        if (param is int i)
            scode = i;
        else if (!int.TryParse(param?.ToString(), out scode))
            return;

        await Shell.Current.GoToAsync($"SangPage?scode={scode}");
    }

    [RelayCommand] async Task GoBack() => await Shell.Current.GoToAsync("..");

    /// <summary>
    /// Must be called when leaving the page; it undoes the messenger registration, the scanner
    /// subscription and connection, and the RegisterMsg call made in the constructor.
    /// </summary>
    public void Cleanup()
    {
        WeakReferenceMessenger.Default.Unregister<SangImageChangedMessage>(this);
        // 스캐너 구독 해제 — 미해제 시 페이지 재방문마다 이벤트 핸들러가 중복 등록되어
        // OnBarcodeReceived가 여러 번 호출되고, 이전 페이지에 바코드가 섞이는 버그 발생
        _scanner.BarcodeReceived -= OnBarcodeReceived;
        _scanner.DisconnectAsync();
        UnregisterMsg();
    }
}
