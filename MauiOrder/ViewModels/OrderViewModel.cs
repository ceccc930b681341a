/*
 * A view model that loads delivery categories and one day's orders from a remote database and
 * opens an order's invoice. Queries go out as SQL text through Calriren.client, tagged
 * "order:sagu" or "order:ord:<search number>", and the replies come back later through
 * OnMsgReceived, which sends them to the matching parser and drops an order page of an earlier
 * search. Orders are fetched 50 at a time: _offset, _isLoading and _hasMore
 * are shared between LoadPage, which sends a page request, and ParseOrders, which appends the rows
 * and advances the paging state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace MauiOrder.ViewModels
{
    public partial class OrderViewModel : BaseViewModel
    {
        public ObservableCollection<SaguItem> SaguList { get; } = new();
        public OrderRowCollection Orders { get; } = new();

        [ObservableProperty]
        bool _isAllGu;

        [ObservableProperty]
        SaguItem? _selectedSagu;

        [ObservableProperty]
        OrderRow? _selectedOrder;

        [ObservableProperty]
        DateTime _selectedDate = DateTime.Now.Date;

        [ObservableProperty]
        string _statusMsg = "";

        const int PageSize = 50;
        int _offset = 0;
        bool _isLoading = false;
        bool _hasMore = true;
        int _searchNo = 0;

        /// <summary>
        /// Registers for messages before the category query is sent, because that query's reply
        /// only arrives through OnMsgReceived.
        /// </summary>
        public OrderViewModel()
        {
            Title = "주문배송조회";
            RegisterMsg();
            LoadSagu();
        }

        void LoadSagu()
        {
            var sql = "select gcode, gname from sag1 order by gcode";
            Calriren.client?.SQL(sql, 0, "order:sagu");
        }

        [RelayCommand]
        void Search()
        {
            // Resets paging so the next query starts at row 0 and the order list is rebuilt from
            // empty. A page still unanswered belongs to the earlier search, so the new query goes out
            // at once and that page is dropped when it arrives.
            _offset = 0;
            _hasMore = true;
            _isLoading = false;
            _searchNo++;
            Orders.Clear();
            LoadPage();
        }

        partial void OnSelectedDateChanged(DateTime value)
        {
            Search();
        }

        void LoadPage()
        {
            // Sends at most one page request at a time, and none once a short page has shown there
            // are no more rows.
            if (_isLoading || !_hasMore) return;
            _isLoading = true;

            StatusMsg = Orders.Count == 0 ? "조회 중..." : $"추가 조회 중... (현재 {Orders.Count}건)";

            string sql = BuildSql(_offset);
            // A result other than true, including a null client, means no query went out and no
            // reply will clear _isLoading, so it is cleared here.
            if (Calriren.client?.SQL(sql, 0, "order:ord:" + _searchNo) != true)
            {
                _isLoading = false;
                StatusMsg = ">>> 서버 접속 안됨 <<<";
            }
        }

        [RelayCommand]
        void LoadMore()
        {
            if (!_isLoading && _hasMore)
                LoadPage();
        }

        string BuildSql(int offset)
        {
            string gcode = SelectedSagu?.Gcode ?? "";
            string date  = SelectedDate.ToString("yyyy-MM-dd");

            string sql = "select A.xkey, A.gu, A.jdate, A.jname, A.jtel";
            sql += ", A.bname, A.btel, A.bjuso, A.code, A.bmsg, G.name";
            if (!string.IsNullOrEmpty(gcode))
                sql += ", B.gcode, count(B.gcode) as cn";
            sql += " from (ord A left join gere G on A.code = G.code)";
            // Each order is joined to its ordbg rows for the chosen category. Together with the
            // group by and having below, only orders with at least one such row are kept.
            if (!string.IsNullOrEmpty(gcode))
                sql += " left join ordbg B on A.xkey = B.xkey and B.gcode = '" + gcode.Replace("'", "''") + "'";
            // Matches every jdate that begins with the chosen day, whatever time part follows it.
            sql += " where A.jdate like '" + date + "%'";
            // Unless IsAllGu is set, only orders with gu equal to 1 are listed.
            if (!IsAllGu)
                sql += " and A.gu = 1";
            if (!string.IsNullOrEmpty(gcode))
            {
                sql += " group by A.jdate, A.xkey";
                sql += " having cn >= 1";
            }
            sql += $" ORDER BY A.jdate, A.xkey LIMIT {PageSize} OFFSET {offset};";
            return sql;
        }

        [RelayCommand]
        async Task SelectOrderAsync(OrderRow? row)
        {
            if (row == null) return;
            StatusMsg = row.Jname + " [" + row.CodeName + "]";
            // The xkey is escaped so that characters such as '&' or '?' cannot break the route's
            // query string. SelectedOrder is cleared only after navigation has finished.
            await Shell.Current.GoToAsync($"InvoicePage?xkey={Uri.EscapeDataString(row.Xkey)}");
            SelectedOrder = null;
        }

        protected override void OnMsgReceived(string gu, string msg)
        {
            if (gu != "SQL") return;
            // The reply is handled on the main thread because it changes collections and
            // properties that the screen is bound to.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var items = msg.Split(Calriren.cx);
                // The reply must have at least five cx-separated fields: field 1 holds the tag,
                // such as "order:ord:1", and fields 3 and 4 hold the count and the data.
                if (items.Length < 5) return;
                var parts = items[1].Split(':');
                if (parts[0] != "order") return;

                switch (parts[1])
                {
                    case "sagu": ParseSagu(items[3], items[4]); break;
                    case "ord":
                        if (parts.Length > 2 && parts[2] == _searchNo.ToString())
                            ParseOrders(items[3], items[4]);
                        break;
                }
            });
        }

        void ParseSagu(string cnt, string data)
        {
            SaguList.Clear();
            // The first entry has an empty Gcode, so selecting it leaves BuildSql without the
            // category join and filter.
            SaguList.Add(new SaguItem { Gcode = "", Display = ">배송구분선택<" });
            var rows = data.Split(Calriren.cx3);
            // The loop skips the first and last pieces of the cx3 split and reads only the rows
            // between them.
            for (int i = 1; i < rows.Length - 1; i++)
            {
                var item = rows[i].Split(Calriren.cx2);
                if (item.Length >= 2)
                    SaguList.Add(new SaguItem
                    {
                        Gcode   = Calriren.CalrirenNull(item[0]),
                        Display = Calriren.CalrirenNull(item[0]) + "." + Calriren.CalrirenNull(item[1])
                    });
            }
            SelectedSagu = SaguList[0];
        }

        void ParseOrders(string cnt, string data)
        {
            var rows = data.Split(Calriren.cx3);
            var newItems = new List<OrderRow>(PageSize);

            for (int i = 1; i < rows.Length - 1; i++)
            {
                var item = rows[i].Split(Calriren.cx2);
                if (item.Length >= 10)
                    newItems.Add(new OrderRow
                    {
                        Xkey   = Calriren.CalrirenNull(item[0]),
                        Gu     = Calriren.Int32(item[1]),
                        Jdate  = Calriren.CalrirenNull(item[2]),
                        Jname  = Calriren.CalrirenNull(item[3]),
                        Jtel   = Calriren.CalrirenNull(item[4]),
                        Bname  = Calriren.CalrirenNull(item[5]),
                        Btel   = Calriren.CalrirenNull(item[6]),
                        Bjuso  = Calriren.CalrirenNull(item[7]),
                        Code   = Calriren.Int32(item[8]),
                        Bmsg   = Calriren.CalrirenNull(item[9]),
                    });
            }

            Orders.AddRange(newItems);

            int received = newItems.Count;
            // The offset advances by the number of rows actually parsed. A page of fewer than 50
            // rows ends paging: for 120 orders, the pages hold 50, 50 and 20 rows, and after the
            // third page the offset is 120 and _hasMore is false.
            _offset += received;
            _hasMore = received >= PageSize;
            _isLoading = false;

            StatusMsg = _hasMore
                ? $"총 {Orders.Count}건 (더보기 가능)"
                : $"총 {Orders.Count}건 (모두 표시)";
        }

        /// <summary>
        /// Stops message delivery to this view model.
        /// </summary>
        public void Cleanup() => UnregisterMsg();
    }
}
