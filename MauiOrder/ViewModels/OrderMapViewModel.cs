/*
 * Drives the packing-check screen by asking a server for an order's items, showing their storage
 * locations on a map, and sending packed status for scanned products. Replies do not come back
 * from the calls that send requests; they arrive later through OnMsgReceived. That method routes
 * each reply by its "ordermap:..." tag to ParseEvmelio, to ParseOrdbg, or to the map-download branch.
 * A scan is first matched against the loaded items, and only when nothing matches is it treated as
 * a waybill number. A waybill reply sets No1Filter and Xkey, which reloads the items through
 * OnXkeyChanged, so a waybill must be scanned before product scans are accepted.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MauiOrder.Services;

namespace MauiOrder.ViewModels;

[QueryProperty(nameof(Xkey), "xkey")]
public partial class OrderMapViewModel : BaseViewModel
{
    /// <summary>
    /// Its BarcodeReceived and ConnectionChanged events feed this view model, and Cleanup detaches
    /// the barcode handler and disconnects it.
    /// </summary>
    private readonly IBarcodeScannerService _scanner;

    [ObservableProperty] private string _xkey        = "";
    [ObservableProperty] private string _barcodeInput = "";
    /// <summary>
    /// Always 2 here, because TogglePck only ever restores 2, and SendOSP writes this value into
    /// each scanned row.
    /// </summary>
    [ObservableProperty] private int    _pck          = 2;        // 기본값: 포장검수
    [ObservableProperty] private string _pckText      = "포장";   // 기본값: 포장검수
    [ObservableProperty] private string _pckColor     = "#199BB8"; // 기본값: 포장검수(파란색)
    /// <summary>
    /// Set only from a waybill reply in ParseOrdbg; while it is -1 or 0, SqlDataView loads every
    /// line of the order and SendOSP refuses to send.
    /// </summary>
    [ObservableProperty] private int   _no1Filter     = -1;
    /// <summary>
    /// Used as the map number until a loaded row supplies its own mcode; formatted with two digits,
    /// so 3 gives map03.jpg and 11 gives map11.jpg.
    /// </summary>
    [ObservableProperty] private int   _mapCode       = 11;

    [ObservableProperty] private ImageSource? _mapImageSrc;
    [ObservableProperty] private bool         _hasMapImage;
    [ObservableProperty] private string       _mapImagePath = "";
    [ObservableProperty] private MapProductRow? _selectedProduct;
    [ObservableProperty] private bool         _scannerConnected;

    /// <summary>
    /// Set only when MapDown accepted a request and cleared by any "ordermap" download reply or by
    /// ReloadMap; while it is set, DownloadMapImage sends nothing.
    /// </summary>
    private bool   _mapDownloading;
    /// <summary>
    /// File name of the map being shown or awaited; the download-reply branch reads it to find the
    /// file on disk.
    /// </summary>
    private string _mImage = "";

    /// <summary>고정 오버레이 표시를 위한 선택 변경 알림 (View에서 구독)</summary>
    public event Action? MapSelectionChanged;

    public ObservableCollection<MapProductRow> MapItems { get; } = new();

    public OrderMapViewModel(IBarcodeScannerService scanner)
    {
        Title     = "보관위치 지도";
        _scanner  = scanner;

        _scanner.BarcodeReceived   += OnBarcodeReceived;
        _scanner.ConnectionChanged += b => ScannerConnected = b;

        // RegisterMsg is paired with UnregisterMsg in Cleanup, so an owner that drops this view
        // model must call Cleanup.
        RegisterMsg();
        _scanner.ConnectAsync();

        WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(this, (_, msg) =>
            OnSangImageChanged(msg));
    }

    // ── Xkey 변경 시 주문 조회 ───────────────────────────────────
    partial void OnXkeyChanged(string value)
    {
        // An empty key is ignored, so clearing Xkey leaves the current list and map in place.
        if (!string.IsNullOrEmpty(value))
        {
            StatusMsg = "주문 조회: " + value;
            SqlDataView();
            // This uses the current MapCode; ParseEvmelio calls it again once the reply gives the
            // real map number.
            TryShowLocalMap();
        }
    }

    // ── 선택 상품 변경 ───────────────────────────────────────────
    partial void OnSelectedProductChanged(MapProductRow? oldValue, MapProductRow? newValue)
    {
        // The IsSelected flags keep exactly one row marked, and the event lets the View move its
        // overlay.
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null) newValue.IsSelected = true;
        MapSelectionChanged?.Invoke();
    }

    // ── SangImageChangedMessage 수신 ──────────────────────────────
    private void OnSangImageChanged(SangImageChangedMessage msg)
    {
        // UI 스레드에서 실행
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var item in MapItems)
            {
                if (item.Scode == msg.Scode)
                {
                    // An existing image name is kept, but NotifyImage still runs so a refreshed
                    // file with the same name is redrawn.
                    if (string.IsNullOrEmpty(item.Simage))
                        item.Simage = msg.Fname;
                    item.NotifyImage();
                }
            }
        });
    }

    // ── 바코드 수신 ──────────────────────────────────────────────
    private void OnBarcodeReceived(string barcode)
    {
        // Scanner events can arrive off the UI thread, and RunInput changes bound properties and
        // the collection, so the work is marshalled.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BarcodeInput = barcode;
            RunInput(barcode.Trim());
            BarcodeInput = "";
        });
    }

    [RelayCommand]
    private void BarcodeCompleted()
    {
        var bar = BarcodeInput.Trim();
        if (!string.IsNullOrEmpty(bar)) { RunInput(bar); BarcodeInput = ""; }
    }

    private void RunInput(string bar)
    {
        // A code that matches a loaded product is never also looked up as a waybill.
        if (BarCodeRead(bar)) return;
        ReadByInvoiceNo(bar);
    }

    // ── 제품 바코드 매칭 ─────────────────────────────────────────
    private bool BarCodeRead(string bar)
    {
        bool found = false;
        // The loop does not stop at the first match, so every row with this code gets its own
        // packed update.
        foreach (var row in MapItems)
        {
            if (row.ScodeStr == bar || row.Scode.ToString() == bar)
            {
                found = true;
                StatusMsg = $"[{row.Sname}] 바코드 확인 → {bar}";
                SendOSP(row, "바코드");
            }
        }
        return found;
    }

    private void ReadByInvoiceNo(string obno)
    {
        // Text from the first dot on is dropped, so "123456.01" is looked up as "123456".
        int dotIdx = obno.IndexOf('.');
        if (dotIdx != -1) obno = obno.Substring(0, dotIdx);

        StatusMsg = "운송장 조회: " + obno;
        string sql = "select xkey, no1, gcode";
        sql += " from ordbg";
        // Single quotes are doubled inside the literal, so O'K becomes 'O''K'.
        sql += $" where obno = '{obno.Replace("'", "''")}'";

        // With a null client the comparison is null == false, which is false, so nothing is sent
        // and no status is shown.
        if (Calriren.client?.SQL(sql, 1, "ordermap:ordbg") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    [RelayCommand]
    private void TogglePck()
    {
        Pck = 2; PckText = "포장"; PckColor = "#199BB8"; // 포장검수 고정
    }

    private void SqlDataView()
    {
        // The list and map are hidden at once, so stale rows are not shown while the reply is
        // pending.
        MapItems.Clear();
        HasMapImage = false;
        string sql = "select P.okey, P.sn, P.ksc, P.psu, P.pck";
        sql += ", A.xkey, A.sg1, A.ock";
        sql += ", S.sname, S.kug, S.unit, C.cbo";
        sql += ", min(fname) AS fname";
        sql += ", L.xx, L.yy";
        sql += ", C.cno, C.cjg, L.mcode";
        sql += " from ((((osp P left join evmelio A on P.okey = A.okey)";
        sql += " left join sang S on P.ksc = S.scode)";
        sql += " left join img_sang F on P.ksc = F.scode)";
        sql += " left join sangc C on P.ksc = C.scode and A.cno = C.cno)";
        sql += " left join location L on L.bo = C.cbo";
        sql += $" where A.xkey = '{Xkey.Replace("'", "''")}'";
        // No1Filter = -1: 전체 표시, 0보다 크면 해당 번호만
        if (No1Filter > 0) sql += $" and P.no1 = {No1Filter}";
        sql += " group by P.okey, P.sn, P.ksc, P.psu, P.pck";
        sql += ", A.xkey, A.sg1, A.ock, S.sname, S.kug, S.unit, C.cbo, L.xx, L.yy, C.cno, C.cjg, L.mcode";
        // Column order matters: ParseEvmelio reads fields by position, so fname is field 12, xx and
        // yy are 13 and 14, and mcode is 17.
        sql += " order by C.cbo, P.okey;";

        if (Calriren.client?.SQL(sql, 50, "ordermap:evmelio") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    private void DownloadMapImage(int mcode)
    {
        if (_mapDownloading) return;
        _mImage = $"map{mcode:00}.jpg";
        StatusMsg = "지도 다운로드 중: " + _mImage;
        // A null client counts as failure, and the in-flight flag is set only when the request is
        // accepted.
        if (Calriren.client?.MapDown(mcode.ToString("00"), "", "ordermap:mapimg") ?? false)
            _mapDownloading = true;
        else
            StatusMsg = ">>> 지도 다운로드 실패 — 서버 접속 안됨 <<<";
    }

    private void SendOSP(MapProductRow row, string bar)
    {
        // No1Filter stays -1 when the order came in through the xkey query parameter, so scans
        // then only show this message.
        if (No1Filter <= 0) { StatusMsg = "송장을 먼저 선택하세요"; return; }

        row.Pck = Pck;
        // The row's position is carried in the request tag, after the "ordermap:pck:" prefix.
        string cmd  = "ORD" + Calriren.cx + "ordermap:pck:" + MapItems.IndexOf(row);
        string data  = Calriren.cx + "USPN" + Calriren.cx;
               data += row.Xkey + Calriren.cx3;
               data += $"{No1Filter}" + Calriren.cx3;
               data += $"{row.Scode}" + Calriren.cx3;
               data += $"{row.Pck}" + Calriren.cx3;
               data += bar + Calriren.cx2;

        // Calriren.cx, cx2 and cx3 delimit the frame: a USPN header, then xkey, no1, scode, pck and the
        // source label, then this statement.
        data += $"update osp set pck = {row.Pck}";

        Calriren.client?.EncryptSend(cmd + data + Calriren.cx2);
        // The row shows the new value at once, without waiting for any reply.
        row.NotifyPck();
    }

    // ── 메시지 수신 ──────────────────────────────────────────────
    protected override void OnMsgReceived(string gu, string msg)
    {
        // Only SQL results and download replies are handled; every other message kind is ignored.
        if (gu != "SQL" && gu != "<down>") return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (gu == "<down>")
            {
                var fa = msg.Split(':');
                // Any ordermap download reply clears the flag, and the file named by _mImage is
                // then loaded.
                if (fa[0] == "ordermap")
                {
                    _mapDownloading = false;
                    var path = Path.Combine(Lorroren.GetImageDir("MAP"), _mImage);
                    if (File.Exists(path))
                    {
                        try
                        {
                            // The bytes are read once, so the stream factory never reopens the
                            // file when the image is drawn.
                            var bytes = File.ReadAllBytes(path);
                            MapImagePath = path;
                            // Clearing the source and flag first makes bound views drop the old
                            // picture before the new one is set.
                            MapImageSrc  = null;
                            HasMapImage  = false;
                            MapImageSrc  = ImageSource.FromStream(() => new MemoryStream(bytes));
                            HasMapImage  = true;
                            StatusMsg = $"상품 {MapItems.Count}종  지도: {_mImage}";
                        }
                        catch (IOException ex)
                        {
                            StatusMsg = "지도 파일 읽기 오류: " + ex.Message;
                        }
                    }
                    else
                        StatusMsg = "지도파일 없음: " + _mImage;
                }
                return;
            }
            var msp = msg.Split(Calriren.cx);
            // A SQL reply needs at least five cx-separated parts: part 1 is the tag, 3 the count
            // and 4 the row data.
            if (msp.Length < 5) return;
            var fa2 = msp[1].Split(':');
            if (fa2[0] != "ordermap") return;
            switch (fa2[1])
            {
                case "evmelio":    ParseEvmelio(msp[3], msp[4]);  break;
                case "ordbg":   ParseOrdbg(msp[3], msp[4]); break;
            }
        });
    }

    private void ParseEvmelio(string cnt, string data)
    {
        MapItems.Clear();
        // 첫 번째 행의 mcode = 실제 MapCode
        int firstMapCode = 0;
        var p3 = data.Split(Calriren.cx3);
        // The first and last pieces of the cx3 split are skipped, and rows with fewer than 13
        // fields are dropped.
        for (int i = 1; i < p3.Length - 1; i++)
        {
            var p = p3[i].Split(Calriren.cx2);
            if (p.Length < 13) continue;
            var row = new MapProductRow
            {
                Okey   = Calriren.CalrirenNull(p[0]),
                Sn     = Calriren.Int32(p[1]),
                Scode  = Calriren.Int32(p[2]),
                Su     = Calriren.ToDecimal(p[3]),
                Pck    = Calriren.Int32(p[4]),
                Xkey   = Calriren.CalrirenNull(p[5]),
                Sg1    = Calriren.CalrirenNull(p[6]),
                Ock    = Calriren.Int32(p[7]),
                Sname  = Calriren.CalrirenNull(p[8]),
                Kug    = Calriren.CalrirenNull(p[9]),
                Unit   = Calriren.CalrirenNull(p[10]),
                Bo     = Calriren.CalrirenNull(p[11]),
                Simage = Calriren.CalrirenNull(p[12]),
                Xx     = p.Length > 13 ? Calriren.Int32(p[13]) : 0,
                Yy     = p.Length > 14 ? Calriren.Int32(p[14]) : 0
            };
            // Only the first row that has a nonzero field 17 sets the map, for example 7 shows
            // map07.jpg.
            if (firstMapCode == 0 && p.Length > 17)
                firstMapCode = Calriren.Int32(p[17]);
            MapItems.Add(row);
        }
        // If no row gives a map number, MapCode stays unchanged.
        if (firstMapCode == 0) firstMapCode = MapCode;
        StatusMsg = $"상품 {MapItems.Count}종  mcode={firstMapCode}";
        if (firstMapCode != MapCode)
            MapCode = firstMapCode;
        TryShowLocalMap();
    }

    /// <summary>로컬 지도 파일(map{code}.jpg) 표시 — 없으면 서버에서 다운로드</summary>
    private void TryShowLocalMap()
    {
        _mImage = $"map{MapCode:00}.jpg";
        var path = Path.Combine(Lorroren.GetImageDir("MAP"), _mImage);
        if (File.Exists(path))
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                MapImagePath = path;
                MapImageSrc  = ImageSource.FromStream(() => new MemoryStream(bytes));
                HasMapImage  = true;
                StatusMsg = $"상품 {MapItems.Count}종  지도: {_mImage} (로컬)";
            }
            catch (IOException)
            {
                // On a read failure the map stays hidden, and the status reports the file as still
                // being received.
                StatusMsg = "지도 다운로드 수신 중: " + _mImage;
            }
        }
        else
        {
            StatusMsg = "지도 없음 → 다운로드: " + _mImage;
            DownloadMapImage(MapCode);
        }
    }

    private void ParseOrdbg(string cnt, string data)
    {
        // 행 구분 cx3, 열 구분 cx2 (처음·마지막 항목 제외)
        var rows = data.Split(Calriren.cx3);
        // Each row sets both values, so when several rows come back, the last one decides.
        for (int i = 1; i < rows.Length - 1; i++)
        {
            var p = rows[i].Split(Calriren.cx2);
            if (p.Length >= 1)
            {
                // p[0] = xkey (결과 키), p[1] = no1 (출고 번호)
                No1Filter = p.Length > 1 ? Calriren.Int32(p[1]) : -1;
                // No1Filter is assigned first because setting Xkey reloads at once with the
                // current filter; an unchanged Xkey (another waybill of the order shown) reloads
                // through the same handler.
                string xkey = Calriren.CalrirenNull(p[0]);
                if (Xkey != xkey) Xkey = xkey;
                else OnXkeyChanged(xkey);
                // xkey 변경 시 OnXkeyChanged → SqlDataView 자동 호출
            }
        }
    }

    // ── 지도 재다운로드 ───────────────────────────────────────────
    [RelayCommand]
    private void ReloadMap()
    {
        // 로컬 파일 삭제
        var path = Path.Combine(Lorroren.GetImageDir("MAP"), $"map{MapCode:00}.jpg");
        // A failed delete stops the reload and leaves the current image shown.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { StatusMsg = "파일 삭제 오류: " + ex.Message; return; }

        // 이미지 초기화 후 재요청
        MapImagePath  = "";
        MapImageSrc   = null;
        HasMapImage   = false;
        // The flag is cleared so that an earlier download that never replied cannot block the new
        // request.
        _mapDownloading = false;
        StatusMsg = $"지도 삭제 → 재다운로드: map{MapCode:00}.jpg";
        DownloadMapImage(MapCode);
    }

    // ── 상품 상세화면 이동 ────────────────────────────────────────
    [RelayCommand]
    private async Task OpenSang(object? param)
    {
        // Accepts an int or anything whose text parses as one, so 42 and "42" both open scode 42;
        // null or "abc" does nothing.
        if (param is not int scode && !int.TryParse(param?.ToString(), out scode)) return;
        await Shell.Current.GoToAsync($"SangPage?scode={scode}");
    }

    [RelayCommand]
    private async Task GoBack()
        => await Shell.Current.GoToAsync("..");

    /// <summary>
    /// Undoes the constructor's messenger registration, barcode handler and message registration,
    /// and disconnects the scanner.
    /// </summary>
    public void Cleanup()
    {
        WeakReferenceMessenger.Default.Unregister<SangImageChangedMessage>(this);
        _scanner.BarcodeReceived   -= OnBarcodeReceived;
        _scanner.DisconnectAsync();
        UnregisterMsg();
    }
}
