/*
 * Row objects for a list screen: StorageRow holds product fields and derives display values from
 * them, namely a five-digit code string, a formatted price, a background colour that follows a
 * timed highlight flag, and an image source that reads the file once and caches its bytes until
 * the file name changes. OrderRow turns its numeric state and channel codes into badge colour and
 * text each time they are set. An unknown number falls back to a red badge showing the raw number.
 * OrderRowCollection appends a batch to the underlying list and raises one reset notification
 * instead of one per item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System;
using System.Collections.Generic;

namespace MauiOrder.ViewModels
{
    public partial class StorageRow : ObservableObject
    {
        // 상품코드
        public int Scode { get; set; }

        // 상품번호
        public int Sn { get; set; }

        // 상품명
        public string Sname { get; set; } = "";
        
        // 개별판매가
        public decimal Cjg { get; set; }

        // 옵션
        public string Kug { get; set; } = "";

        // 단위
        public string Unit { get; set; } = "";

        /// <summary>
        /// HighlightColor has no backing field, so OnIsHighlightedChanged has to raise its change
        /// whenever this flag flips, or bound views keep the old colour.
        /// </summary>
        [ObservableProperty]
        bool _isHighlighted;
        // 하이라이트 배경색
        public Color HighlightColor =>
            IsHighlighted
            ? Color.FromArgb("#FFF59D")   // 노란색
            : Colors.White;

        [ObservableProperty]
        string _bo = ""; // 바코드 번호
        [ObservableProperty]
        string _simage = ""; // 상품 이미지 파일명
        byte[]? _imageBytes;

        /// <summary>
        /// Pads to five digits, so 42 becomes "00042"; codes longer than five digits are kept
        /// whole.
        /// </summary>
        public string ScodeStr => Scode.ToString("00000");
        public string CjgStr => Calriren.CalrirenFormat(Cjg);

        partial void OnIsHighlightedChanged(bool value)
        {
            OnPropertyChanged(nameof(HighlightColor));
        }

        partial void OnSimageChanged(string value)
        {
            // Clearing the cached bytes here makes the next ImageSource read load the newly named
            // file.
            NotifyImage();
        }

        /// <summary>
        /// Sets the flag, waits 1500 ms, then clears it. Two calls 1 second apart clear the flag at
        /// 1.5 s and again at 2.5 s, so the second highlight shows for only half a second.
        /// </summary>
        public async void Highlight()
        {
            IsHighlighted = true;
            await System.Threading.Tasks.Task.Delay(1500);
            IsHighlighted = false;
        }

        string GetImagePath()
        {
            return Lorroren.GetSangImagePath(Simage);
        }

        public ImageSource ImageSource
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Simage))
                {
                    var path = GetImagePath();

                    if (System.IO.File.Exists(path))
                    {
                        // The file is read from disk only once per file name; NotifyImage drops
                        // the cached bytes.
                        if (_imageBytes == null)
                            _imageBytes = System.IO.File.ReadAllBytes(path);

                        // The lambda captures this local rather than the field, so the stream
                        // factory keeps serving these bytes even after NotifyImage nulls the
                        // cache.
                        var bytes = _imageBytes;

                        // The factory makes a new MemoryStream on every call, so a consumed stream
                        // is never handed out again.
                        return ImageSource.FromStream(() =>
                            new System.IO.MemoryStream(bytes));
                    }

                    // A name that is set but whose file is missing gets this placeholder; an empty
                    // or whitespace name gets the one below.
                    return ImageSource.FromFile("product_on.png");
                }

                return ImageSource.FromFile("product_off.png");
            }
        }

        /// <summary>
        /// Public so callers can force a reload when the file on disk changes under the same name.
        /// </summary>
        public void NotifyImage()
        {
            _imageBytes = null; // 캐시 초기화
            OnPropertyChanged(nameof(ImageSource));
        }
    }

    public partial class OrderRow : ObservableObject
    {
        [ObservableProperty]
        string jname = "";      // 구매자 이름

        [ObservableProperty]
        string jdate = "";      // 주문일자

        [ObservableProperty]
        string bname = "";      // 수취인 이름

        [ObservableProperty]
        string bjuso = "";      // 주소

        [ObservableProperty]
        string bmsg = "";       // 배송 메시지

        [ObservableProperty]
        string xkey = "";       // 주문번호

        // 주문상태
        [ObservableProperty]
        int gu = -1;

        // 출처
        [ObservableProperty]
        int code = -1;

        [ObservableProperty]
        string jtel = "";       // 휴대전화 번호

        [ObservableProperty]
        string btel = "";       // 전화 번호

        /// <summary>
        /// CodeColor and CodeName stay gray and empty until Code is set to a value other than its
        /// -1 default, because the generated setter skips OnCodeChanged when the value is equal.
        /// The same holds for GuColor and GuText.
        /// </summary>
        [ObservableProperty]
        Color codeColor = Colors.Gray;

        [ObservableProperty]
        string codeName = "";

        [ObservableProperty]
        Color guColor = Colors.Gray;

        [ObservableProperty]
        string guText = "";

        /// <summary>
        /// Shared fallback colour for any value missing from either map.
        /// </summary>
        static readonly Color BadgeDefault = Color.FromArgb("#CC0000");

        static readonly Dictionary<int, (Color, string)> CodeMap = new()
        {
            [30] = (Color.FromArgb("#00838F"), "전화"),
            [31] = (Color.FromArgb("#1565C0"), "카페"),
            [32] = (Color.FromArgb("#E2451C"), "쿠팡"),
            [33] = (Color.FromArgb("#2DB400"), "네이버"),
            [34] = (Color.FromArgb("#CC0000"), "11번가"),
            [35] = (Color.FromArgb("#CC0000"), "옥션"),
            [39] = (Color.FromArgb("#00838F"), "인터넷"),
        };

        static readonly Dictionary<int, (Color, string)> GuMap = new()
        {
            [0] = (Color.FromArgb("#C62828"), "입금전"),
            [1] = (Color.FromArgb("#1565C0"), "준비중"),
            [2] = (Color.FromArgb("#1B5E20"), "완료"),
            [3] = (Color.FromArgb("#0D47A1"), "포장중"),
            [5] = (Color.FromArgb("#6A1B9A"), "회수"),
            [6] = (Color.FromArgb("#E53935"), "취소"),
            [7] = (Color.FromArgb("#E64A19"), "교환"),
        };

        /// <summary>
        /// For example, Gu = 2 takes its colour and text from GuMap, while Gu = 4 has no entry, so
        /// the badge shows "4" on BadgeDefault.
        /// </summary>
        partial void OnGuChanged(int value)
        {
            if (GuMap.TryGetValue(value, out var v))
            {
                GuColor = v.Item1;
                GuText = v.Item2;
            }
            else
            {
                GuColor = BadgeDefault;
                GuText = value.ToString();
            }
        }

        partial void OnCodeChanged(int value)
        {
            if (CodeMap.TryGetValue(value, out var v))
            {
                CodeColor = v.Item1;
                CodeName = v.Item2;
            }
            else
            {
                CodeColor = BadgeDefault;
                CodeName = value.ToString();
            }
        }
    }

    public class OrderRowCollection : ObservableCollection<OrderRow>
    {
        /// <summary>
        /// Writing to Items directly skips the per-item change events; a null sequence is ignored.
        /// </summary>
        public void AddRange(IEnumerable<OrderRow> items)
        {
            if (items == null) return;

            foreach (var item in items)
                Items.Add(item);

            // 딱 1번만
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            // Bindings listen on "Item[]" for indexer changes, and Reset tells lists to re-read
            // everything. Both are raised even when the batch was empty.
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(
                new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// Raises no change notifications, so its values should be set before it is bound.
    /// </summary>
    public class SaguItem
    {
        public string Gcode { get; set; } = "";
        public string Display { get; set; } = "";
    }

}
