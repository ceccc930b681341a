/*
 * Derives card colours from a generated selection flag, so bound views repaint both colours
 * whenever that flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;

namespace MauiOrder.ViewModels 
{
    public partial class MapProductRow : EvmelioRow { 
        /// <summary>
        /// The colour getters below raise no notifications of their own, so these attributes raise
        /// them when IsSelected changes.
        /// </summary>
        [ObservableProperty] 
        [NotifyPropertyChangedFor(nameof(CardBg))] 
        [NotifyPropertyChangedFor(nameof(CardStroke))] 
        private bool _isSelected;

        public int Xx { get; set; }
        public int Yy { get; set; }

        public Color CardBg => IsSelected ? Color.FromArgb("#E3F2FD") : Colors.White; 
        public Color CardStroke => IsSelected ? Color.FromArgb("#1565C0") : Color.FromArgb("#DDDDDD"); 
    }
}
