/*
 * Drives an invoice lookup screen: a navigation query value sets Xkey, and its change handler
 * sends three server queries for the order header, its invoice rows and its product lines. The
 * queries are only sent here. Their results arrive later through OnMsgReceived, which routes each
 * one by its "orderproduct:<name>" tag to a parser that rebuilds the matching ObservableCollection
 * on the main thread. No1Filter and Gcode are shared filter state: selecting an invoice or
 * scanning an invoice number sets them before product lines reload, and selecting the order clears
 * them. Scanned product codes are matched against the loaded product lines and send a pack-state
 * update built from the current Pck.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace MauiOrder.ViewModels
{
    [QueryProperty(nameof(Xkey), "xkey")]
    public partial class InvoiceViewModel : BaseViewModel
    {
        // ── Bindable properties ────────────────────────────────────────
        [ObservableProperty] private InvoiceRow? _invoiceSelectedItem;
        [ObservableProperty] private InvoiceOrderRow? _orderSelectedItem;
        [ObservableProperty] private string _xkey = "";
        [ObservableProperty] private string _gcode = "";
        /// <summary>
        /// Any value of 0 or less means no invoice is selected. A positive value narrows product
        /// lines, and the invoice list inside LoadAll, to that no1.
        /// </summary>
        [ObservableProperty] private int _no1Filter = -1;
        [ObservableProperty] private int _pck = 2;   // 기본: 포장
        [ObservableProperty] private string _pckText = "포장";
        [ObservableProperty] private string _pckColor = "#199BB8";
        [ObservableProperty] private string _barcodeInput = "";

        // ── Collections ───────────────────────────────────────────────
        public ObservableCollection<InvoiceOrderRow> OrderInfo { get; } = [];
        public ObservableCollection<InvoiceRow> Invoices { get; } = [];
        public ObservableCollection<EvmelioRow> EvmelioList { get; } = [];

        /// <summary>
        /// The messenger registration made here stays in place until Cleanup unregisters it, so the
        /// page must call Cleanup when it disappears.
        /// </summary>
        public InvoiceViewModel()
        {
            Title = "운송장조회";

            // 이미지 저장 완료 메시지 수신
            WeakReferenceMessenger.Default.Register<SangImageChangedMessage>(this, (_, msg) => OnSangImageChanged(msg));
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so assigning the
        /// same key again does not reload; ParseOrdbg covers that case by reloading explicitly.
        /// </summary>
        partial void OnXkeyChanged(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            StatusMsg = value;
            LoadAll();
        }

        /// <summary>
        /// Messages can arrive off the UI thread, so rows are touched on the main thread. An
        /// existing Simage is kept, and only an empty one takes the new file name, but every row
        /// with the matching Scode is told to refresh its image.
        /// </summary>
        private void OnSangImageChanged(SangImageChangedMessage msg)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var item in EvmelioList)
                    if (item.Scode == msg.Scode)
                    {
                        if (string.IsNullOrEmpty(item.Simage)) item.Simage = msg.Fname;
                        item.NotifyImage();   // ViewModel이 스스로 갱신
                    }
            });
        }

        // ══ Data Loading ══════════════════════════════════════════════

        private void LoadAll()
        {
            // Each call only sends a request, and the three replies may come back in any order,
            // since each reply fills its own collection.
            LoadOrder();
            LoadInvoices(No1Filter);
            LoadEvmelio();
        }

        private void LoadOrder()
        {
            OrderInfo.Clear();
            string cm = "select A.xkey, A.gu, A.jdate, A.jname, A.jtel";
            cm += ", A.bname, A.btel, A.bjuso, A.code, A.bmsg, G.name";
            cm += " from ord A left join gere G on A.code = G.code";
            cm += $" where A.xkey like '{SqlText(Xkey)}'";
            // The message appears only when a client exists and SQL returns false; with no client
            // the null-conditional yields null, which is not equal to false, so nothing is shown.
            if (Calriren.client?.SQL(cm, 1, "orderproduct:ord") == false)
                StatusMsg = ">>> 서버 접속 안됨 <<<";
        }

        private void LoadInvoices(int onlyNo1 = -1)
        {
            Invoices.Clear();
            string cm = "select A.no1, A.gcode, A.xkey, A.bdate, A.obno";
            cm += ", A.bsu, A.bgu1, A.bgu2, A.bgu6, A.bigo";
            cm += " from ordbg A";
            cm += $" where A.xkey like '{SqlText(Xkey)}'";
            // The default of -1 lists every invoice for the order; only a positive no1 adds the
            // filter.
            if (onlyNo1 > 0) cm += $" and A.no1 = {onlyNo1}";
            if (Calriren.client?.SQL(cm, 50, "orderproduct:invoices") == false)
                StatusMsg = ">>> 서버 접속 안됨 <<<";
        }

        private void LoadEvmelio()
        {
            EvmelioList.Clear();
            string cm = "select P.okey, P.sn, P.ksc, P.psu, P.pck";
            cm += ", A.xkey, A.sg1, A.ock";
            cm += ", S.sname, S.kug, S.unit, C.cbo";
            // Grouping by all the other columns with min(fname) keeps one row per product line
            // even when several images are joined, choosing the smallest file name.
            cm += ", min(fname) AS fname";
            cm += ", C.cjg";
            cm += " from (((osp P left join evmelio A on P.okey = A.okey)";
            cm += " left join sang S on P.ksc = S.scode)";
            cm += " left join img_sang F on P.ksc = F.scode)";
            cm += $" left join sangc C on P.ksc = C.scode and C.cno = {Calriren.Storage}";
            cm += $" where A.xkey = '{SqlText(Xkey)}'";
            // An invoice number takes precedence; the Gcode filter applies only when no invoice is
            // selected.
            if (No1Filter > 0)
                cm += $" and P.no1 = {No1Filter}";
            else if (!string.IsNullOrEmpty(Gcode))
                cm += $" and A.sg1 = '{SqlText(Gcode)}'";

            cm += " group by P.okey, P.sn, P.ksc, P.psu, P.pck";
            cm += ", A.xkey, A.sg1, A.ock, S.sname, S.kug, S.unit, C.cbo, C.cjg";
            cm += " order by C.cbo, P.okey;";
            if (Calriren.client?.SQL(cm, 50, "orderproduct:evmelio") == false)
                StatusMsg = ">>> 서버 접속 안됨 <<<";
        }

        // ══ Commands ══════════════════════════════════════════════════

        [RelayCommand]
        private void SelectOrderInfo(InvoiceOrderRow? row)
        {
            if (row == null) return;
            // Clearing both filters first means a later LoadEvmelio would fetch all lines for the
            // order instead of one invoice's lines.
            Gcode = ""; No1Filter = -1;
            StatusMsg = $"주문번호:{row.Jname} [{row.CodeName}]";
            LoadInvoices();
            // Product lines are emptied instead of reloaded, so nothing shows until an invoice is
            // chosen.
            EvmelioList.Clear();
            // 송장 선택 해제
            MainThread.BeginInvokeOnMainThread(() => InvoiceSelectedItem = null);
        }

        [RelayCommand]
        private void SelectInvoice(InvoiceRow? row)
        {
            if (row == null) return;
            // The filters must be set before LoadEvmelio, because that method reads them to build
            // its where clause.
            Gcode = row.Gcode; No1Filter = row.No1;
            StatusMsg = $"운송장: {row.Obno} [{row.GcodeName}]";
            LoadEvmelio();
            // 주문 선택 해제
            MainThread.BeginInvokeOnMainThread(() => OrderSelectedItem = null);
        }

        public void BarcodeRun()
        {
            string b = BarcodeInput.Trim();
            if (string.IsNullOrEmpty(b)) { StatusMsg = "입력값 없음"; return; }
            StatusMsg = "처리중: " + b;

            BarcodeType t = BarcodeParser.Parse(b);
            // A product-type code is first matched against the loaded lines and falls back to an
            // invoice-number lookup when nothing matches; every other type goes straight to the
            // invoice lookup.
            if (t == BarcodeType.SangCode || t == BarcodeType.BarCode)
            {
                // 상품 바코드: 상품 매칭 → 없으면 송장번호로 검색
                if (!BarCodeRead(b))
                    ReadByInvoiceNo(b);
            }
            else
                ReadByInvoiceNo(b);   // 운송장
            // Any non-empty scan clears the input, whether or not it matched.
            BarcodeInput = "";
        }

        private bool BarCodeRead(string bar)
        {
            bool rtn = false;
            foreach (var item in EvmelioList)
            {
                // A row matches on either ScodeStr or the decimal text of Scode. The loop does not
                // stop at the first hit, so every matching line is sent.
                if (item.ScodeStr != bar && item.Scode.ToString() != bar) continue;
                // This is set even when SendOSP then refuses because no invoice is selected, which
                // stops the invoice-number fallback.
                rtn = true;
                StatusMsg = "[" + item.Sname + "]상품바코드 확인 -> " + bar;
                SendOSP(item, "바코드");
            }
            return rtn;
        }

        private void ReadByInvoiceNo(string obno)
        {
            // Everything from the first dot onward is dropped, so "12345.0" is looked up as
            // "12345".
            int dot = obno.IndexOf('.');
            if (dot != -1) obno = obno.Substring(0, dot);
            StatusMsg = "운송장 조회: " + obno;
            string cm = "select xkey, no1, gcode";
            cm += " from ordbg";
            cm += $" where obno = '{SqlText(obno)}'";
            if (Calriren.client?.SQL(cm, 1, "orderproduct:ordbg") == false)
                StatusMsg = ">>> 서버 접속 안됨 <<<";
        }

        [RelayCommand]
        private void TogglePck()
        {
            // Pck is set to 2 whatever its current value, then the label and color are refreshed.
            Pck = 2;   // 무조건 포장
            UpdatePckDisplay();
        }

        /// <summary>
        /// Values 0 to 4 each map to their own label and color pair; anything else shows a dash in
        /// gray.
        /// </summary>
        private void UpdatePckDisplay()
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

        private void SendOSP(EvmelioRow evmelio, string bar)
        {
            // The update is keyed by No1Filter, so it is refused until an invoice is selected.
            if (No1Filter <= 0) { StatusMsg = "송장을 먼저 선택하세요"; return; }
            evmelio.Pck = Pck;
            // The tag carries the row's position in EvmelioList, taken from IndexOf. The server's
            // reply comes back as a DATA message that ParseData recognizes by its "ORD" header and
            // its "orderproduct:pck" tag.
            string cm = "ORD" + Calriren.cx + "orderproduct:pck:" + EvmelioList.IndexOf(evmelio) + Calriren.cx + "USPN" + Calriren.cx;
            cm += evmelio.Xkey + Calriren.cx3 + $"{No1Filter}" + Calriren.cx3;
            cm += $"{evmelio.Scode}" + Calriren.cx3 + $"{evmelio.Pck}" + Calriren.cx3 + bar + Calriren.cx2;
            cm += $"update osp set pck = {evmelio.Pck}";
            cm += Calriren.cx2;
            Calriren.client?.EncryptSend(cm);
            // The row's display is refreshed right after sending, without waiting for the reply.
            evmelio.NotifyPck();
        }
        // ══ Message Handler ═══════════════════════════════════════════

        protected override void OnMsgReceived(string gu, string msg)
        {
            // Only SQL results and DATA replies are handled. Both are parsed on the main thread
            // because the parsers change collections bound to the UI.
            if (gu != "SQL" && gu != "DATA") return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (gu == "DATA") { ParseData(msg); return; }
                var data = msg.Split(Calriren.cx);
                // At least five pieces are needed, because the tag sits at index 1 and the row
                // count and row data sit at 3 and 4.
                if (data.Length < 5) return;
                var frms = data[1].Split(':');
                if (frms[0] != "orderproduct") return;
                switch (frms[1])
                {
                    case "ord": ParseOrder(data[3], data[4]); break;
                    case "invoices": ParseInvoices(data[3], data[4]); break;
                    case "evmelio": ParseEvmelio(data[3], data[4]); break;
                    case "ordbg": ParseOrdbg(data[3], data[4]); break;
                }
            });
        }

        private void ParseOrder(string cnt, string data)
        {
            OrderInfo.Clear();
            var sep = data.Split(Calriren.cx3);
            // Starting at 1 and stopping before the last piece skips the first and last segments;
            // with four pieces, only pieces 1 and 2 become rows.
            for (int i = 1; i < sep.Length - 1; i++)
            {
                var s = sep[i].Split(Calriren.cx2);
                // Fields follow the select order in LoadOrder. Short records are skipped, and
                // index 10, the joined name, is not read here.
                if (s.Length < 10) continue;
                OrderInfo.Add(new InvoiceOrderRow
                {
                    Xkey = Calriren.CalrirenNull(s[0]), Jdate = Calriren.CalrirenNull(s[2]),
                    Jname = Calriren.CalrirenNull(s[3]), Jtel = Calriren.CalrirenNull(s[4]),
                    Bname = Calriren.CalrirenNull(s[5]), Btel = Calriren.CalrirenNull(s[6]),
                    Bjuso = Calriren.CalrirenNull(s[7]), Bmsg = Calriren.CalrirenNull(s[9]),
                    Code = Calriren.Int32(s[8]), Gu = Calriren.Int32(s[1])
                });
            }
        }

        private void ParseInvoices(string cnt, string data)
        {
            Invoices.Clear();
            var sep = data.Split(Calriren.cx3);
            for (int i = 1; i < sep.Length - 1; i++)
            {
                var s = sep[i].Split(Calriren.cx2);
                // Field order follows LoadInvoices: no1, gcode, xkey, bdate, obno, bsu, bgu1,
                // bgu2, bgu6, bigo, with bigo landing in Bmsg.
                if (s.Length < 10) continue;
                var row = new InvoiceRow
                {
                    No1 = Calriren.Int32(s[0]), Xkey = Calriren.CalrirenNull(s[2]),
                    Bdate = Calriren.CalrirenNull(s[3]), Obno = Calriren.CalrirenNull(s[4]),
                    Bsu = Calriren.Int32(s[5]), Bgu1 = Calriren.CalrirenNull(s[6]),
                    Bgu2 = Calriren.CalrirenNull(s[7]), Bgu6 = Calriren.CalrirenNull(s[8]),
                    Bmsg = Calriren.CalrirenNull(s[9])
                };
                row.Gcode = Calriren.CalrirenNull(s[1]);
                Invoices.Add(row);
            }
        }

        private void ParseEvmelio(string cnt, string data)
        {
            EvmelioList.Clear();
            var sep = data.Split(Calriren.cx3);
            for (int i = 1; i < sep.Length - 1; i++)
            {
                var s = sep[i].Split(Calriren.cx2);
                // Index 12 is the min(fname) column from LoadEvmelio, and it fills Simage.
                if (s.Length < 13) continue;
                var row = new EvmelioRow
                {
                    Okey = Calriren.CalrirenNull(s[0]), Sn = Calriren.Int32(s[1]), Scode = Calriren.Int32(s[2]), Su = Calriren.ToDecimal(s[3]), Pck = Calriren.Int32(s[4]),
                    Xkey = Calriren.CalrirenNull(s[5]),
                    Ock = Calriren.Int32(s[7]), Sname = Calriren.CalrirenNull(s[8]),
                    Kug = Calriren.CalrirenNull(s[9]), Unit = Calriren.CalrirenNull(s[10]),
                    Bo = Calriren.CalrirenNull(s[11]),
                    Simage = Calriren.CalrirenNull(s[12])
                };
                row.Sg1 = Calriren.CalrirenNull(s[6]);
                EvmelioList.Add(row);
            }
            // The count reflects only the records that passed the field-count check.
            StatusMsg = $"상품 {EvmelioList.Count}종";
        }

        private void ParseOrdbg(string cnt, string data)
        {
            var sep = data.Split(Calriren.cx3);
            for (int i = 1; i < sep.Length - 1; i++)
            {
                var s = sep[i].Split(Calriren.cx2);
                if (s.Length < 3) continue;
                int no1 = Calriren.Int32(s[1]);
                string code = Calriren.CalrirenNull(s[0]);
                // The filters are set before Xkey changes, so the LoadAll triggered by the change
                // sees them. With several records, each one reloads in turn and the last one wins.
                No1Filter = no1; Gcode = Calriren.CalrirenNull(s[2]);
                StatusMsg = "주문: " + code + "  운송장그룹: " + Gcode;
                // A new key reloads everything through OnXkeyChanged. The same key would not fire
                // that handler, so the else branch reloads directly.
                if (Xkey != code)
                    Xkey = code;
                else
                {
                    LoadOrder();
                    LoadInvoices(no1);
                    LoadEvmelio();
                }
            }
        }

        private void ParseData(string msg)
        {
            var data = msg.Split(Calriren.cx);
            if (data.Length < 2 || data[0] != "ORD") return;
            var frms = data[1].Split(':');
            // Three tag parts are required, matching the "orderproduct:pck:<index>" tag built in
            // SendOSP.
            if (frms.Length < 3 || frms[0] != "orderproduct" || frms[1] != "pck") return;
            StatusMsg = "포장 확인 완료";
        }

        // ══ Helper ════════════════════════════════════════════════════

        private static string SqlText(string? value) => (value ?? "").Replace("'", "''");

        /// <summary>
        /// ".." pops back one level in Shell navigation.
        /// </summary>
        [RelayCommand]
        private async Task GoBack() =>
            await Shell.Current.GoToAsync("..");

        /// <summary>Page OnDisappearing 에서 호출 — WeakReferenceMessenger 해제</summary>
        public void Cleanup()
        {
            // This undoes the constructor's messenger registration and the base class's message
            // subscription together.
            WeakReferenceMessenger.Default.Unregister<SangImageChangedMessage>(this);
            UnregisterMsg();
        }

        /// <summary>OnAppearing 에서 호출 — 다른 화면 갔다 돌아올 때 이미지 갱신</summary>
        public void NotifyEvmelioImages()
        {
            // Forces every loaded row to re-read its image, since an image may have changed on
            // another page.
            foreach (var item in EvmelioList)
                item.NotifyImage();
        }

        [RelayCommand]
        private async Task OpenSang(object? param)
        {
            int scode;
            // A boxed int is used as is; anything else must parse as an integer from its text, and
            // a null or unparsable value returns without navigating.
            if (param is int i) scode = i;
            else if (!int.TryParse(param?.ToString(), out scode)) return;
            await Shell.Current.GoToAsync($"SangPage?scode={scode}");
        }
    }
}
