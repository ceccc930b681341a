/*
 * Drives a stock screen: a barcode or code arrives from the scanner event or the typed entry,
 * SqlSangView sends a lookup query tagged sangjeg:view through Calriren.client, and the reply comes
 * back later through OnMsgReceived, where SQLsangview copies the row into the bound properties.
 * IScode is the shared state: it is set only from a reply, and it gates the stock submit, the
 * product page and the refresh that a SANG data message triggers through SqlSangCode. Fname drives
 * the cached product picture. AttachHandlers must be called before scanning and paired with
 * Cleanup, and all updates from events are posted to the main thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using MauiOrder.Services;

namespace MauiOrder.ViewModels;

public partial class SangJegViewModel : BaseViewModel
{
    #region Fields

    private readonly IBarcodeScannerService _scanner;

    [ObservableProperty]
    private bool _scannerConnected;

    [ObservableProperty]
    private int _iScode;

    [ObservableProperty]
    private bool _hasScode;

    [ObservableProperty]
    private string _scodeColor = "#37474F";

    /// <summary>
    /// _imageBytes caches the picture file, read once per Fname; each stream request wraps the same
    /// array in a fresh MemoryStream so the image can be read again. A set Fname without a file on
    /// disk shows product_on.png, and an empty Fname shows product_off.png.
    /// </summary>
    private byte[] _imageBytes;
    public ImageSource SangImage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Fname))
            {
                string path = Lorroren.GetSangImagePath(Fname);
                if (File.Exists(path))
                {
                    if (_imageBytes == null)
                        _imageBytes = File.ReadAllBytes(path);
                    byte[] captured = _imageBytes;
                    return ImageSource.FromStream(() => new MemoryStream(captured));
                }
                return ImageSource.FromFile("product_on.png");
            }
            return ImageSource.FromFile("product_off.png");
        }
    }

    [ObservableProperty]
    private string _barcodeInput = "";

    [ObservableProperty]
    private string _jegInput = "";

    [ObservableProperty]
    private string _scodeText = "00000";

    [ObservableProperty]
    private string _sname = "";

    [ObservableProperty]
    private string _kug = "";

    [ObservableProperty]
    private string _unit = "";

    [ObservableProperty]
    private string _jum = "";

    [ObservableProperty]
    private string _bar = "";

    [ObservableProperty]
    private string _bulk = "";

    [ObservableProperty]
    private string _bkx = "";

    [ObservableProperty]
    private string _bky = "";

    [ObservableProperty]
    private string _bkz = "";

    [ObservableProperty]
    private string _weight = "";

    [ObservableProperty]
    private string _bigo = "";

    [ObservableProperty]
    private string _cbo = "";

    [ObservableProperty]
    private string _cjg = "";

    [ObservableProperty]
    private string _cjj = "";

    [ObservableProperty]
    private string _fname = "";

    /// <summary>
    /// Clearing the cache here makes the next SangImage read load the file for the new name.
    /// </summary>
    partial void OnFnameChanged(string value)
    {
        _imageBytes = null;
        OnPropertyChanged(nameof(SangImage));
    }

    /// <summary>
    /// Uses the highlight colour while a non-zero code is loaded and the default colour otherwise.
    /// </summary>
    partial void OnHasScodeChanged(bool value)
    {
        ScodeColor = value ? "#30C6CF" : "#37474F";
    }

    /// <summary>
    /// Keeps the last searched text so a not-found reply can name it.
    /// </summary>
    private string _lastSearch = "";
    /// <summary>
    /// Guards against subscribing OnBarcodeReceived twice.
    /// </summary>
    private bool _scannerAttached;
    #endregion

    #region Constructor

    public SangJegViewModel(IBarcodeScannerService scanner)
    {
        Title    = "상품 재고";
        _scanner = scanner;

        // These subscriptions are made once here, unlike the barcode handler, which AttachHandlers
        // and Cleanup add and remove.
        _scanner.ConnectionChanged += b => ScannerConnected = b;
        WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(this, (_, msg) =>
            OnSangImageChanged(msg));
    }

    /// <summary>
    /// Can be called on every appearance of the page: the flag keeps a single barcode subscription,
    /// while RegisterMsg and the scanner connection are repeated each time, and ConnectAsync is
    /// started without being awaited.
    /// </summary>
    public void AttachHandlers()
    {
        if (!_scannerAttached)
        {
            _scanner.BarcodeReceived += OnBarcodeReceived;
            _scannerAttached = true;
        }
        RegisterMsg();
        _scanner.ConnectAsync();
    }

    public void NotifySangImage()
    {
        _imageBytes = null;
        OnPropertyChanged(nameof(SangImage));
    }

    /// <summary>
    /// Messages for other codes are ignored. If no name was known, setting Fname refreshes the
    /// image through OnFnameChanged; otherwise only the cache is cleared so the replaced file is
    /// read again.
    /// </summary>
    private void OnSangImageChanged(SangImageChangedMessage msg)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (msg.Scode != IScode) return;
            if (string.IsNullOrEmpty(Fname)) Fname = msg.Fname;
            else
            {
                _imageBytes = null;
                OnPropertyChanged(nameof(SangImage));
            }
        });
    }

    #endregion

    #region Scanner

    /// <summary>
    /// Scanner events are posted to the main thread because they change bound properties;
    /// BarcodeInput shows the code only during the lookup call and is cleared again.
    /// </summary>
    private void OnBarcodeReceived(string barcode)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BarcodeInput = barcode;
            SqlSangView(barcode.Trim());
            BarcodeInput = "";
        });
    }

    #endregion

    #region Commands

    [RelayCommand]
    private void BarcodeCompleted()
    {
        // A blank entry sends nothing and leaves the field as it is.
        string val = BarcodeInput.Trim();
        if (!string.IsNullOrEmpty(val))
        {
            SqlSangView(val);
            BarcodeInput = "";
        }
    }

    /// <summary>
    /// Returns true when the query was handed over, not when a product was found; the result
    /// arrives later in SQLsangview.
    /// </summary>
    private bool SqlSangView(string bar)
    {
        if (string.IsNullOrEmpty(bar)) return false;
        _lastSearch = bar;
        // Doubles single quotes so a quote in the barcode stays inside the string literal.
        string safeBar = bar.Replace("'", "''");
        // Non-numeric text becomes -1, so only the bar match can hit: 8801234 tests scode 8801234
        // or bar '8801234', while AB12 tests scode -1 or bar 'AB12'.
        long code = long.TryParse(bar, out long parsed) ? parsed : -1;
        string qq = "select S.scode, S.sname, S.kug, S.unit, S.jum, S.bar";
        qq += ", S.bulk, S.bkx, S.bky, S.bkz, S.weight, S.bigo";
        qq += ", C.cbo, C.cjg, C.cjj";
        // min together with the group by collapses several image rows into one row per product, so
        // a single fname is returned.
        qq += ", min(F.fname) AS fname";
        // Calriren.Storage limits the C columns to one cno; the left join keeps products without such a
        // row, with empty C columns.
        qq += $" from (sang S left join sangc C on S.scode = C.scode and C.cno = {Calriren.Storage})";
        qq += " left join img_sang F on S.scode = F.scode";
        qq += $" where S.scode = {code}";
        qq += $" or S.bar = '{safeBar}'";
        qq += " group by S.scode, S.sname, S.kug, S.unit, S.jum, S.bar";
        qq += ", S.bulk, S.bkx, S.bky, S.bkz, S.weight, S.bigo";
        qq += ", C.cbo, C.cjg, C.cjj";
        if (Calriren.client?.SQL(qq, 1, "sangjeg:view") != true)
        {
            Notify(">>> 서버 접속 안됨 <<<");
            return false;
        }
        Notify("상품 조회: " + bar);
        return true;
    }

    /// <summary>
    /// Re-reads the current product by IScode with the same tag, so the reply takes the same
    /// SQLsangview path; zero means nothing is loaded.
    /// </summary>
    private bool SqlSangCode()
    {
        if (IScode == 0) return false;
        string qq = "select S.scode, S.sname, S.kug, S.unit, S.jum, S.bar";
        qq += ", S.bulk, S.bkx, S.bky, S.bkz, S.weight, S.bigo";
        qq += ", C.cbo, C.cjg, C.cjj";
        qq += ", min(F.fname) AS fname";
        qq += $" from (sang S left join sangc C on S.scode = C.scode and C.cno = {Calriren.Storage})";
        qq += " left join img_sang F on S.scode = F.scode";
        qq += $" where S.scode = {IScode}";
        qq += " group by S.scode, S.sname, S.kug, S.unit, S.jum, S.bar";
        qq += ", S.bulk, S.bkx, S.bky, S.bkz, S.weight, S.bigo";
        qq += ", C.cbo, C.cjg, C.cjj";
        return Calriren.client?.SQL(qq, 1, "sangjeg:view") ?? false;
    }

    [RelayCommand]
    private void Keypad(string key)
    {
        switch (key)
        {
            case "C": JegInput = ""; break;
            // Arithmetic keys reformat with 0.##, which keeps at most two decimals: 12.5 with +10
            // gives 22.5, 3 with + gives 4, and 0.5 with - gives -0.5.
            case "+": JegInput = (Calriren.ToDecimal(JegInput) + 1).ToString("0.##"); break;
            case "-": JegInput = (Calriren.ToDecimal(JegInput) - 1).ToString("0.##"); break;
            case "+10": JegInput = (Calriren.ToDecimal(JegInput) + 10).ToString("0.##"); break;
            case "+100": JegInput = (Calriren.ToDecimal(JegInput) + 100).ToString("0.##"); break;
            // Only one point is allowed; digits and any other key are appended as text.
            case ".": if (!JegInput.Contains('.')) JegInput += "."; break;
            default: JegInput += key; break;
        }
    }

    [RelayCommand]
    private async Task SubmitJegAsync()
    {
        // Checks run in order: a loaded code, then a non-empty quantity, then the user's
        // confirmation.
        string val = (JegInput ?? "").Trim();
        if (IScode == 0)
        {
            await AlertAsync("알림", "상품 코드를 먼저 조회하세요.", "확인");
            return;
        }
        if (string.IsNullOrEmpty(val))
        {
            await AlertAsync("알림", "재고 수량을 입력하세요.", "확인");
            return;
        }
        bool ok = await ConfirmAsync("재고 변경",
            $"[{ScodeText}] {Sname}\n재고를 {val} 으로 변경하시겠습니까?", "예", "아니오");
        if (!ok) return;
        // Sends the zero-padded ScodeText and the entered text as typed; true only means the
        // message was sent, not that the server applied it.
        bool sent = Calriren.client?.SangJeg(ScodeText, val, "sangjeg") ?? false;
        if (sent) Notify($"재고 변경 전송: [{ScodeText}] → {val}");
        else await AlertAsync("오류", "서버 연결을 확인하세요.", "확인");
    }
    #endregion

    #region Socket Message Handling

    protected override void OnMsgReceived(string gu, string msg)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            switch (gu)
            {
                case "SQL":
                    {
                        // Fields are split by Calriren.cx: index 1 carries the tag given with the
                        // query, 3 the row count and 4 the row data; replies tagged for other
                        // screens are dropped.
                        string[] args = msg.Split(Calriren.cx);
                        if (args.Length < 5) break;
                        string[] form = args[1].Split(':');
                        if (form[0] != "sangjeg") break;
                        if (form[1] == "view")
                            SQLsangview(args[3], args[4]);
                        break;
                    }
                case "DATA":
                    {
                        string[] parts = msg.Split(Calriren.cx);
                        if (parts.Length < 2 || parts[0] != "SANG") break;
                        // Only the part before the first colon of the second field is compared, so
                        // a SANG change aimed at this screen reloads the current product.
                        string target = parts[1].Split(':')[0];
                        if (target == "sangjeg")
                            SqlSangCode();
                        break;
                    }
            }
        });
    }

    private void SQLsangview(string cnt, string data)
    {
        int t = Calriren.Int32(cnt);
        string[] row = data.Split(Calriren.cx3);
        // A zero count leaves the previous product on screen and reports the searched text.
        if (t == 0) { Notify("상품 존재 안함: " + _lastSearch); return; }
        // Rows are split by Calriren.cx3 and columns by Calriren.cx2; only the segments between the first
        // and last are read as rows, rows with fewer than 15 columns are skipped, and with several
        // rows the last one wins.
        for (int i = 1; i < row.Length - 1; i++)
        {
            string[] col = row[i].Split(Calriren.cx2);
            if (col.Length < 15) continue;
            IScode = Calriren.Int32(col[0]);
            ScodeText = IScode.ToString("00000");
            HasScode = IScode != 0;
            Sname = Calriren.CalrirenNull(col[1]);
            Kug = Calriren.CalrirenNull(col[2]);
            Unit = Calriren.CalrirenNull(col[3]);
            Jum = Calriren.CalrirenNull(col[4]);
            Bar = Calriren.CalrirenNull(col[5]);
            Bulk = Calriren.CalrirenFormat(col[6]);
            Bkx = Calriren.CalrirenFormat(col[7]);
            Bky = Calriren.CalrirenFormat(col[8]);
            Bkz = Calriren.CalrirenFormat(col[9]);
            Weight = Calriren.CalrirenFormat(col[10]);
            Bigo = Calriren.CalrirenNull(col[11]);
            Cbo = Calriren.CalrirenNull(col[12]);
            Cjg = Calriren.CalrirenFormat(col[13]);
            Cjj = Calriren.CalrirenFormat(col[14]);
            // Column 15 is optional; without it Fname becomes empty and the placeholder picture
            // shows.
            Fname = col.Length > 15 ? Calriren.CalrirenNull(col[15]) : "";
            Notify("상품 조회: [" + ScodeText + "] " + Sname);
        }
    }

    [RelayCommand]
    private async Task OpenSang()
    {
        if (IScode == 0)
        {
            await AlertAsync("알림", "상품 코드를 먼저 조회하세요.", "확인");
            return;
        }
        // Passes the numeric code as a query parameter to the SangPage route.
        await Shell.Current.GoToAsync($"SangPage?scode={IScode}");
    }

    [RelayCommand]
    private async Task GoBack()
    {
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Undoes AttachHandlers; a second call only repeats UnregisterMsg, since the flag skips the
    /// second unsubscribe.
    /// </summary>
    public void Cleanup()
    {
        if (_scannerAttached)
        {
            _scanner.BarcodeReceived -= OnBarcodeReceived;
            _scannerAttached = false;
        }
        UnregisterMsg();
    }
    #endregion
}
