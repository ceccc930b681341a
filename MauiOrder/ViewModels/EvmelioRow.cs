/*
 * Holds one order line for binding and turns its codes into labels. Sg1 is mapped to a carrier
 * name and colour on every change, while Pck and Ock are mapped to status text and colour each
 * time they are read. Pck is a plain property, so a caller must call NotifyPck after changing it.
 * The product picture is read from disk once and kept until NotifyImage drops it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MauiOrder.ViewModels;

public partial class EvmelioRow : ObservableObject
{
    public int    Sn         { get; set; }
    public string Okey       { get; set; } = "";
    public string Xkey       { get; set; } = "";
    public int    Scode      { get; set; }
    public string Sname      { get; set; } = "";
    public string Kug        { get; set; } = "";
    public string Unit       { get; set; } = "";
    public decimal Su        { get; set; }
    public string Bo         { get; set; } = "";
    /// <summary>
    /// Pads to five digits, so 42 becomes "00042", while a longer code such as 123456 prints in
    /// full.
    /// </summary>
    public string ScodeStr => Scode.ToString("00000");


    private byte[]? _imageBytes;


    public string Simage { get; set; } = "";


    [ObservableProperty]
    private string sg1 = "";

    [ObservableProperty]
    private string sg1Name = "";

    [ObservableProperty]
    private Color sg1Color = Colors.Gray;

    partial void OnSg1Changed(string value)
    {
        (Sg1Name, Sg1Color) = value switch
        {
            "101" => ("경동", Color.FromArgb("#2F308D")),
            "102" => ("대신", Color.FromArgb("#1E90FF")),
            "201" => ("CJ", Color.FromArgb("#FF4500")),
            "202" => ("우체국", Color.FromArgb("#32CD32")),
            "301" => ("용달", Color.FromArgb("#FF0000")),
            "302" => ("자채", Color.FromArgb("#FF0000")),
            "400" => ("제작", Color.FromArgb("#00CED8")),
            _ => (value, Color.FromArgb("#FF0000"))
        };
    }

    public string PckText => Pck switch
    {
        0 => "준비",
        1 => "창고",
        2 => "포장",
        3 => "완료",
        4 => "취소",
        _ => "—"
    };

    public Color PckColor => Pck switch
    {
        0 => Color.FromArgb("#E1D055"),
        1 => Color.FromArgb("#1965C0"),
        2 => Color.FromArgb("#199BB8"),
        3 => Color.FromArgb("#0C6D44"),
        4 => Color.FromArgb("#C4133E"),    // 취소 - 빨강
        _ => Color.FromArgb("#888888")     // 기타
    };

    public int Pck { get; set; }
    public int Ock { get; set; }


    public string OckText => Ock switch
    {
        0 => "대기",
        1 => "처리중",
        2 => "완료",
        _ => "—"
    };

    public Color OckColor => Ock switch
    {
        0 => Color.FromArgb("#F59E0B"),  // 대기
        1 => Color.FromArgb("#3B82F6"),  // 처리중
        2 => Color.FromArgb("#10B981"),  // 완료
        _ => Color.FromArgb("#9CA3AF"),  // 기타
    };

    /// <summary>
    /// All three names are raised because PckText and PckColor derive from Pck, and a plain setter
    /// signals none of them.
    /// </summary>
    public void NotifyPck()
    {
        OnPropertyChanged(nameof(Pck));
        OnPropertyChanged(nameof(PckColor));
        OnPropertyChanged(nameof(PckText));
    }

    private string GetImagePath() => Lorroren.GetSangImagePath(Simage);

    public ImageSource ImageSource
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Simage))
            {
                var filepath = GetImagePath();

                

                // The existence check runs on every read, so a deleted file falls back to the
                // placeholder even while bytes are cached.
                if (File.Exists(filepath))
                {
                    if (_imageBytes == null)
                    {
                        _imageBytes = File.ReadAllBytes(filepath);
                    }
                    // The lambda keeps this local array, so each stream the image source opens is
                    // a fresh MemoryStream over the same bytes, unaffected if NotifyImage clears
                    // the field later.
                    byte[] captured = _imageBytes;
                    return ImageSource.FromStream(() => new MemoryStream(captured));
                }
                else
                {
                    return ImageSource.FromFile("product_on.png");
                }
            }
            else
            {
                return ImageSource.FromFile("product_off.png");
            }
            
        }
    }

    // 외부에서 호출하는 갱신 메서드
    public void NotifyImage()
    {
        // Clearing the cache first makes the next ImageSource read load the file again, which
        // picks up a changed file or a new Simage.
        _imageBytes = null;
        OnPropertyChanged(nameof(ImageSource));
    }


}
