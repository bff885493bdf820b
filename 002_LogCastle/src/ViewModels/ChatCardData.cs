using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LogCastle.Models;

namespace LogCastle.ViewModels;

/// <summary>
/// One chat message in a tab's chat list. ChatCardView draws it; ThreadCollapseService hides it
/// through ThreadVisibility when its thread is collapsed, and the font setters restyle the body in
/// place.
/// </summary>
public sealed class ChatCardData : INotifyPropertyChanged
{
    private Visibility _threadVisibility = Visibility.Visible;
    private bool _animateIn;
    private string _fontFamily = "Roboto";
    private double _fontSize = 15;
    private string _fontWeight = "Regular";
    private string _fontStyle = "Normal";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string MessageHash { get; set; } = "";
    public string UserName { get; set; } = "";

    /// <summary>The tab's server, which replies, reactions and verified names are keyed by.</summary>
    public string ServerName { get; set; } = "";

    public string NameColor { get; set; } = "";
    public string TimeStripped { get; set; } = "";
    public string TimeShort { get; set; } = "";

    /// <summary>True when the card continues the previous sender's run and so hides its header.</summary>
    public bool IsGrouped { get; set; }

    public string CopyText { get; set; } = "";
    public IEnumerable<InlineDescriptor> Inlines { get; set; } = Array.Empty<InlineDescriptor>();

    public Visibility ThreadVisibility { get => _threadVisibility; set => Set(ref _threadVisibility, value); }

    /// <summary>Cleared once the card has been shown, so scrolling it back into view does not replay the fade.</summary>
    public bool AnimateIn { get => _animateIn; set => Set(ref _animateIn, value); }

    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
    public string FontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }
    public string FontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
