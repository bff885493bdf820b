using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LogCastle.Models;

/// <summary>
/// One whisper card's data. WhisperCardView binds to it and redraws when a property changes.
/// </summary>
public sealed class WhisperCardData : INotifyPropertyChanged
{
    private string _userName = "";
    private string _nameColor = "";
    private string _iconKind = "";
    private string _timeStripped = "";
    private string _timeShort = "";
    private bool _isSent;
    private bool _isGrouped;
    private bool _animateIn;
    private string _copyText = "";
    private string _fontFamily = "Roboto";
    private double _fontSize = 14;
    private string _fontWeight = "Regular";
    private string _fontStyle = "Normal";
    private string _glowColorHex = "";
    private IEnumerable<InlineDescriptor> _inlines = Array.Empty<InlineDescriptor>();
    private IEnumerable<InlineDescriptor>? _translatedInlines;
    private bool _hasTranslation;
    private string _originalBodyForTranslation = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string UserName { get => _userName; set => Set(ref _userName, value); }

    public string NameColor { get => _nameColor; set => Set(ref _nameColor, value); }

    public string IconKind { get => _iconKind; set => Set(ref _iconKind, value); }

    public string TimeStripped { get => _timeStripped; set => Set(ref _timeStripped, value); }

    public string TimeShort { get => _timeShort; set => Set(ref _timeShort, value); }

    public bool IsSent { get => _isSent; set => Set(ref _isSent, value); }

    public bool IsGrouped { get => _isGrouped; set => Set(ref _isGrouped, value); }

    public bool AnimateIn { get => _animateIn; set => Set(ref _animateIn, value); }

    public string CopyText { get => _copyText; set => Set(ref _copyText, value); }

    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }

    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

    public string FontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }

    public string FontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }

    public string GlowColorHex { get => _glowColorHex; set => Set(ref _glowColorHex, value); }

    public IEnumerable<InlineDescriptor> Inlines { get => _inlines; set => Set(ref _inlines, value); }

    public IEnumerable<InlineDescriptor>? TranslatedInlines { get => _translatedInlines; set => Set(ref _translatedInlines, value); }

    public bool HasTranslation { get => _hasTranslation; set => Set(ref _hasTranslation, value); }

    public string OriginalBodyForTranslation { get => _originalBodyForTranslation; set => Set(ref _originalBodyForTranslation, value); }

    // Only a real change is announced, because every announcement makes the bound card redraw.
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
