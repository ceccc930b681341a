/*
 * Holds one picker row's file data, a selection colour and a thumbnail read once from the file
 * that Lorroren.GetSangImagePath resolves from Fname; NotifyThumb clears that cache and raises
 * change events so bindings reload.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
namespace MauiOrder.ViewModels;
/// <summary>
/// 이미지 1건. FNAME(파일 키) / GU(표시용 이름).
/// 선택 토글용 IsSelected + 선택 색/썸네일 바인딩.
/// </summary>
public partial class SangImageRow : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// File contents cached by ThumbSource on first successful read; null again after NotifyThumb.
    /// </summary>
    private byte[]? _thumbBytes;   

    public int No { get; set; }
    public string Fname { get; set; } = "";   
    public string Gu    { get; set; } = "";   
    public long Fsz { get; set; }

    /// <summary>
    /// Recomputed on every read; its change event is raised only in NotifyThumb.
    /// </summary>
    public Color IsSelectedColor => IsSelected
        ? Color.FromArgb("#4FC3F7")   // 선택 = 하늘색
        : Color.FromArgb("#1F3A5F");  // 평상시

    public ImageSource? ThumbSource
    {
        get
        {
            string path = GetImagePath();
            if (!File.Exists(path)) return null;

            if (_thumbBytes == null)
                _thumbBytes = File.ReadAllBytes(path);   

            // The local copy keeps each stream on these bytes even after NotifyThumb clears the
            // field.
            var captured = _thumbBytes;
            return ImageSource.FromStream(() => new MemoryStream(captured));
        }
    }

    public void NotifyThumb()
    {
        _thumbBytes = null;                       
        OnPropertyChanged(nameof(ThumbSource));
        OnPropertyChanged(nameof(IsSelectedColor));
    }

    public string GetImagePath()
    {
        return Lorroren.GetSangImagePath(Fname);
    }
}
