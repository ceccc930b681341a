/*
 * A bindable row whose generated properties notify the UI. Setting Gu or Code runs its partial
 * change hook, which picks a colour and label by switch and writes them back through the generated
 * setters so bindings refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;

namespace MauiOrder.ViewModels;

public partial class InvoiceOrderRow : ObservableObject
{
    // jname/jdate/bname/bjuso/bmsg/xkey 는 계속 string (null-safe binding)
    [ObservableProperty] private string jname = "";
    [ObservableProperty] private string jdate = "";
    [ObservableProperty] private string bname = "";
    [ObservableProperty] private string bjuso = "";
    [ObservableProperty] private string bmsg  = "";
    [ObservableProperty] private string xkey  = "";

    // gu/code 는 int
    [ObservableProperty] private int gu = -1;
    /// <summary>
    /// The -1 defaults never pass through the hooks, so an unset row stays gray with an empty
    /// label, and assigning -1 again raises no change.
    /// </summary>
    [ObservableProperty] private int code = -1;
    [ObservableProperty] private string jtel = "";
    [ObservableProperty] private string btel = "";

    // ─── 공통 Code 스타일 — 전화/카페/쿠팡/... ───
    // code 바뀔 때 색/라벨 자동 계산
    [ObservableProperty] private Color codeColor = Colors.Gray;
    [ObservableProperty] private string codeName = "";

    // ─── 입금전/준비중/완료/... ───
    // gu 바뀔 때 색/라벨 자동 계산
    [ObservableProperty] private Color guColor = Colors.Gray;
    [ObservableProperty] private string guText = "";

    partial void OnGuChanged(int value)
    {
        // Values without an arm, such as 4, fall to the red default, whose label is the number
        // itself, so 4 shows "4".
        var (color, text) = value switch
        {
            0 => (Color.FromArgb("#C62828"), "입금전"),
            1 => (Color.FromArgb("#1565C0"), "준비중"),
            2 => (Color.FromArgb("#1B5E20"), "완료"),
            3 => (Color.FromArgb("#0D47A1"), "포장중"),
            5 => (Color.FromArgb("#6A1B9A"), "회수"),
            6 => (Color.FromArgb("#E53935"), "취소"),
            7 => (Color.FromArgb("#E64A19"), "교환"),
            _ => (Color.FromArgb("#CC0000"), value.ToString()),
        };
        GuColor = color;
        GuText  = text;
    }

    partial void OnCodeChanged(int value)
    {
        // Works like the status switch, so 36 matches no arm and displays "36" in red.
        var (color, name) = value switch
        {
            30 => (Color.FromArgb("#00838F"), "전화"),
            31 => (Color.FromArgb("#1565C0"), "카페"),    // 일반 카페
            32 => (Color.FromArgb("#E2451C"), "쿠팡"),
            33 => (Color.FromArgb("#2DB400"), "네이버"),
            34 => (Color.FromArgb("#CC0000"), "11번가"),
            35 => (Color.FromArgb("#CC0000"), "옥션"),
            39 => (Color.FromArgb("#00838F"), "인터넷"),  // code=39 = 인터넷
            _ => (Color.FromArgb("#CC0000"), value.ToString()),
        };
        // Assigning the properties rather than the fields raises change notifications for the
        // bound label and colour.
        CodeColor = color;
        CodeName  = name;
    }
}
