/*
 * Loads one order, its waybills and its product lines for loading work, starting when Shell passes
 * an "xkey" query value. Each Load method clears its collection and sends a tagged SQL request
 * through Calriren.client. Replies arrive later in OnMsgReceived and are routed on the main thread
 * to the matching Parse method, which refills the bound collections. Selecting an order row or
 * waybill row narrows the product query through No1Filter and Gcode, and a scanned barcode sends a
 * waybill lookup whose reply resets those filters and reloads. Cleanup must be called to drop both
 * message registrations.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace MauiOrder.ViewModels;

[QueryProperty(nameof(Xkey), "xkey")]
public partial class OrderLoadingViewModel : BaseViewModel
{
    /// <summary>
    /// Filled only by ParseOrder when the reply arrives; LoadOrder just clears it and sends the
    /// query.
    /// </summary>
    public ObservableCollection<InvoiceOrderRow> OrderInfo { get; } = new();
    public ObservableCollection<InvoiceRow> Invoices { get; } = new();
    public ObservableCollection<EvmelioRow> EvmelioList { get; } = new();

    /// <summary>
    /// Set from the Shell query parameter "xkey"; a non-empty value triggers the generated
    /// OnXkeyChanged, which reloads everything.
    /// </summary>
    [ObservableProperty] string _xkey = "";
    [ObservableProperty] string _gcode = "";
    [ObservableProperty] private InvoiceRow _invoiceSelectedItem;
    [ObservableProperty] private InvoiceOrderRow _orderSelectedItem;
    /// <summary>
    /// Values of 0 or below mean no waybill filter; a positive value restricts both the waybill
    /// query and the product query to that no1.
    /// </summary>
    [ObservableProperty] int _no1Filter = -1;
    /// <summary>
    /// Sent as part of each barcode request; PckText and PckColor only follow it when
    /// UpdatePckDisplay runs.
    /// </summary>
    [ObservableProperty] int _pck = 3;
    [ObservableProperty] string _pckText = "완료";
    [ObservableProperty] string _pckColor = "#0C6D44";
    [ObservableProperty] private string _barcodeInput = "";

    public OrderLoadingViewModel()
    {
        Title = "상차처리";
        // The messenger holds this registration until Cleanup unregisters it.
        WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(this, (_, msg) =>
        {
            OnSangImageChanged(msg);
        });
    }
    private void OnSangImageChanged(SangImageChangedMessage msg)
    {
        // EvmelioList is bound to the UI, so the change is marshalled to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var item in EvmelioList)
            {
                // Several rows can share one Scode, and each matching row is updated and notified.
                if (item.Scode == msg.Scode)
                {
                    // fname도 여기서 저장해야 NotifyImage() 후 다른 바인딩이 새 경로를 읽음
                    if (string.IsNullOrEmpty(item.Simage))
                        item.Simage = msg.Fname;
                    item.NotifyImage();
                }
            }
        });
    }

    partial void OnXkeyChanged(string value)
    {
        // An empty value is ignored, so clearing Xkey does not send empty queries.
        if (!string.IsNullOrEmpty(value))
        {
            StatusMsg = value;
            LoadAll();
        }
    }

    void LoadAll()
    {
        LoadOrder();
        LoadInvoices(No1Filter);
        LoadEvmelio();
    }

    void LoadOrder()
    {
        // Clearing here removes stale rows at once; ParseOrder clears again before filling, so a
        // late duplicate reply cannot add rows twice.
        OrderInfo.Clear();
        string sql = "select A.xkey, A.gu, A.jdate, A.jname, A.jtel";
        sql += ", A.bname, A.btel, A.bjuso, A.code, A.bmsg, G.name";
        sql += " from ord A left join gere G on A.code = G.code";
        // The third SQL argument is the reply tag that OnMsgReceived splits on ':' to choose
        // ParseOrder.
        sql += " where A.xkey like '" + Xkey?.Replace("'", "''") + "'";
        // When client is null the call yields null, which is not equal to false, so no status
        // message is shown.
        if (Calriren.client?.SQL(sql, 1, "orderLoading:ord") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    void LoadInvoices(int onlyNo1 = -1)
    {
        Invoices.Clear();
        string sql = "select A.no1, A.gcode, A.xkey, A.bdate, A.obno";
        sql += ", A.bsu, A.bgu1, A.bgu2, A.bgu6, A.bigo";
        sql += " from ordbg A";
        sql += " where A.xkey like '" + Xkey?.Replace("'", "''") + "'";
        // With the default of -1 or with 0, no no1 condition is added and every waybill of the
        // order is listed.
        if (onlyNo1 > 0)
            sql += $" and A.no1 = {onlyNo1}";
        if (Calriren.client?.SQL(sql, 50, "orderLoading:invoices") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    void LoadEvmelio()
    {
        EvmelioList.Clear();
        string sql = "select P.okey, P.sn, P.ksc, P.psu, P.pck";
        sql += ", A.xkey, A.sg1, A.ock";
        sql += ", S.sname, S.kug, S.unit, C.cbo";
        // A product can have several image rows; min(fname) keeps one file name per group, which
        // is why every other selected column is repeated in the group by.
        sql += ", min(fname) AS fname";
        sql += ", C.cjg";
        sql += " from (((osp P left join evmelio A on P.okey = A.okey)";
        sql += " left join sang S on P.ksc = S.scode)";
        sql += " left join img_sang F on P.ksc = F.scode)";
        // Calriren.Storage picks which sangc row joins, so C.cbo and C.cjg are the values for the
        // current storage.
        sql += $" left join sangc C on P.ksc = C.scode and C.cno = {Calriren.Storage}";
        sql += " where A.xkey = '" + Xkey?.Replace("'", "''") + "'";
        // No1Filter wins over Gcode: after SelectInvoice sets both, only the no1 condition is
        // used, and the sg1 condition applies only when no1 is 0 or below.
        if (No1Filter > 0)
            sql += $" and P.no1 = {No1Filter}";
        else if (!string.IsNullOrEmpty(Gcode))
            sql += " and A.sg1 = '" + Gcode.Replace("'", "''") + "'";
        sql += " group by P.okey, P.sn, P.ksc, P.psu, P.pck";
        sql += ", A.xkey, A.sg1, A.ock, S.sname, S.kug, S.unit, C.cbo, C.cjg";
        sql += " order by C.cbo, P.okey;";
        if (Calriren.client?.SQL(sql, 50, "orderLoading:evmelio") == false)
            StatusMsg = ">>> 서버 접속 안됨 <<<";
    }

    [RelayCommand]
    void SelectOrderInfo(InvoiceOrderRow row)
    {
        if (row == null) return;
        // Both filters are reset so a later product load is not narrowed to a previously chosen
        // waybill.
        Gcode = "";
        No1Filter = -1;
        StatusMsg = $"주문: {row.Jname} [{row.CodeName}]";
        LoadInvoices(-1);
        // Products are not reloaded here; the list stays empty until a waybill is selected.
        EvmelioList.Clear();
        // Clearing the other list's selection is deferred to the main thread so it runs after the
        // current selection handling.
        MainThread.BeginInvokeOnMainThread(() => InvoiceSelectedItem = null);
    }

    [RelayCommand]
    void SelectInvoice(InvoiceRow row)
    {
        if (row == null) return;
        Gcode = row.Gcode;
        No1Filter = row.No1;
        StatusMsg = $"운송장: {row.Obno} [{row.GcodeName}]";
        LoadEvmelio();
        MainThread.BeginInvokeOnMainThread(() => OrderSelectedItem = null);
    }

    public void BarcodeRun()
    {
        string bar = BarcodeInput.Trim();
        if (string.IsNullOrEmpty(bar)) 
        { StatusMsg="입력값 없음"; return; }
        StatusMsg = "처리중: " + bar;
        SqlObnoRead(bar);
        // The input is cleared right after sending; the result arrives asynchronously through
        // ParseData.
        BarcodeInput = "";
    }
    void SqlObnoRead(string bar)
    {
        // 운송장번호가 포함됨
        // "94776582345.n1-g#"
        int idx = bar.IndexOf('.');
        // Without a '.', the whole trimmed input is used as the waybill number.
        if (idx != -1)
            bar = bar.Substring(0, idx);
        StatusMsg = "운송장 조회: " + bar;
        // 전체 데이터 전송
        string sdata = "ORD" + Calriren.cx + "orderLoading:ordbg" + Calriren.cx;
        sdata += "OBNO" + Calriren.cx + "Xkey" + Calriren.cx3;
        sdata += "Okey" + Calriren.cx3;
        sdata += bar + Calriren.cx3;
        sdata += "Sn" + Calriren.cx3;
        sdata += Pck.ToString() + Calriren.cx3;
        sdata += "바코드:상차" + Calriren.cx2;
        sdata += "select xkey, no1, gcode";
        sdata += " from ordbg";
        sdata += " where obno = '" + bar.Replace("'", "''") + "'";
        sdata += Calriren.cx2;
        Calriren.client?.EncryptSend(sdata);
    }

    [RelayCommand]
    void TogglePck()
    {
        Pck = 3;
        // PckText and PckColor are not derived automatically, so the display must be refreshed
        // after every change to Pck.
        UpdatePckDisplay();
    }
    void UpdatePckDisplay()
    {
        (PckText, PckColor) = Pck switch
        {
            0 => ("준비", "#E1D055"),
            1 => ("창고", "#1965C0"),
            2 => ("포장", "#199BB8"),
            3 => ("완료", "#0C6D44"),
            4 => ("취소", "#C4133E"),
            _ => ("—", "#888888")
        };
    }


    protected override void OnMsgReceived(string gu, string msg)
    {
        // All other message kinds are ignored.
        if (gu != "SQL" && gu != "DATA") return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (gu == "DATA")
            {
                ParseData(msg);
                return;
            }

            // An SQL reply is split into parts where part 1 is the tag, part 3 the row count and
            // part 4 the row data; replies with fewer than 5 parts are dropped.
            var rows = msg.Split(Calriren.cx);
            if (rows.Length < 5) return;

            var tag = rows[1].Split(':');
            if (tag[0] != "orderLoading") return;

            var nRow = rows[3];
            var data = rows[4];
            // Tags with an unknown second part fall through the switch and change nothing.
            switch (tag[1])
            {
                case "ord": ParseOrder(nRow, data); break;
                case "invoices": ParseInvoices(nRow, data); break;
                case "evmelio": ParseEvmelio(nRow, data); break;
            }
        });
    }

    void ParseOrder(string cnt, string data)
    {
        OrderInfo.Clear();
        string[] rows = data.Split(Calriren.cx3);
        // The first and last pieces of the split are skipped, so only the rows between them are
        // read.
        for (int i = 1; i < rows.Length - 1; i++)
        {
            string[] f = rows[i].Split(Calriren.cx2);
            // Rows with too few fields are skipped without any message.
            if (f.Length < 10) continue;
            OrderInfo.Add(new InvoiceOrderRow
            {
                Xkey = Calriren.CalrirenNull(f[0]),
                Gu = Calriren.Int32(f[1]),
                Jdate = Calriren.CalrirenNull(f[2]),
                Jname = Calriren.CalrirenNull(f[3]),
                Jtel = Calriren.CalrirenNull(f[4]),
                Bname = Calriren.CalrirenNull(f[5]),
                Btel = Calriren.CalrirenNull(f[6]),
                Bjuso = Calriren.CalrirenNull(f[7]),
                Code = Calriren.Int32(f[8]),
                Bmsg = Calriren.CalrirenNull(f[9]),
            });
        }
    }

    void ParseInvoices(string cnt, string data)
    {
        Invoices.Clear();
        string[] rows = data.Split(Calriren.cx3);
        for (int i = 1; i < rows.Length - 1; i++)
        {
            string[] f = rows[i].Split(Calriren.cx2);
            if (f.Length < 10) continue;
            var item = new InvoiceRow
            {
                No1 = Calriren.Int32(f[0]),
                Gcode = Calriren.CalrirenNull(f[1]),
                Xkey = Calriren.CalrirenNull(f[2]),
                Bdate = Calriren.CalrirenNull(f[3]),
                Obno = Calriren.CalrirenNull(f[4]),
                Bsu = Calriren.Int32(f[5]),
                Bgu1 = Calriren.CalrirenNull(f[6]),
                Bgu2 = Calriren.CalrirenNull(f[7]),
                Bgu6 = Calriren.CalrirenNull(f[8]),
                Bmsg = Calriren.CalrirenNull(f[9]),
            };
            Invoices.Add(item);
        }
    }

    void ParseEvmelio(string cnt, string data)
    {
        EvmelioList.Clear();
        string[] rows = data.Split(Calriren.cx3);
        for (int i = 1; i < rows.Length - 1; i++)
        {
            string[] f = rows[i].Split(Calriren.cx2);
            if (f.Length < 12) continue;
            EvmelioList.Add(new EvmelioRow
            {
                Okey = Calriren.CalrirenNull(f[0]),
                Sn = Calriren.Int32(f[1]),
                Scode = Calriren.Int32(f[2]),
                Su = Calriren.ToDecimal(f[3]),
                Pck = Calriren.Int32(f[4]),
                Xkey = Calriren.CalrirenNull(f[5]),
                Sg1 = Calriren.CalrirenNull(f[6]),
                Ock = Calriren.Int32(f[7]),
                Sname = Calriren.CalrirenNull(f[8]),
                Kug = Calriren.CalrirenNull(f[9]),
                Unit = Calriren.CalrirenNull(f[10]),
                Bo = Calriren.CalrirenNull(f[11]),
                Simage = Calriren.CalrirenNull(f[12]),
            });
        }
        // Counts only the rows actually added, after short rows were skipped.
        StatusMsg = $"상품 {EvmelioList.Count}종";
    }

    void ParseData(string msg)
    {
        var v = msg.Split(Calriren.cx);
        if (v.Length < 5 || v[0] != "ORD") return;
        var fTag = v[1].Split(':');
        // Replies for other screens or requests are ignored.
        if (fTag.Length < 2 || fTag[0] != "orderLoading" || fTag[1] != "ordbg") return;
        var rx = v[4].Split(Calriren.cx3);
        for (int i = 1; i < rx.Length - 1; i++)
        {
            var f = rx[i].Split(Calriren.cx2);
            if (f.Length >= 3)
            {
                int n1 = Calriren.Int32(f[1]);
                string xkey = Calriren.CalrirenNull(f[0]);
                // The filters are set before Xkey so that LoadAll, triggered by the Xkey change,
                // already sees the new no1 and gcode.
                No1Filter = n1;
                Gcode = Calriren.CalrirenNull(f[2]);
                StatusMsg = "주문: " + xkey + "  운송장: " + Gcode;
                // Assigning the same Xkey would not raise OnXkeyChanged, so an unchanged order is
                // reloaded directly with the new no1; if several rows are returned, each one
                // reloads and the last one decides the filters.
                if (Xkey != xkey)
                {
                    Xkey = xkey;
                }
                else
                {
                    LoadOrder();
                    LoadInvoices(n1);
                    LoadEvmelio();
                }
            }
        }
    }

    [RelayCommand]
    async Task GoBack()
    {
        await Shell.Current.GoToAsync("..");
    }

    public void Cleanup()
    {
        WeakReferenceMessenger.Default.Unregister<SangImageChangedMessage>(this);
        UnregisterMsg();
    }

    /// <summary>
    /// Raises the image notification on every row again, for example when the page becomes visible.
    /// </summary>
    public void NotifyEvmelioImages()
    {
        foreach (var item in EvmelioList)
            item.NotifyImage();
    }

    [RelayCommand]
    async Task OpenSang(object param)
    {
        // Accepts an int or anything whose text parses as one, such as "123"; any other value,
        // including null, returns without navigating.
        int scode;
        if (param is int i)
            scode = i;
        else if (!int.TryParse(param?.ToString(), out scode))
            return;
        await Shell.Current.GoToAsync($"SangPage?scode={scode}");
    }
}
