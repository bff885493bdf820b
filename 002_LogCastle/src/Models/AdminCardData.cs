using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LogCastle.Models;

/// <summary>
/// One admin card's data. AdminCardView binds to it; the sign-on shape shows the IP, key, room and
/// detail chips instead of the body text.
/// </summary>
public sealed class AdminCardData : INotifyPropertyChanged
{
    private string _headerText = "";
    private string _bodyText = "";
    private string _timeStripped = "";
    private string _iconKind = "";
    private string _accentColorHex = "";
    private bool _animateIn;
    private string _copyText = "";
    private string _fontFamily = "Roboto";
    private double _fontSize = 14;
    private string _fontWeight = "Regular";
    private string _fontStyle = "Normal";
    private bool _isSignOnShape;
    private string _ip = "";
    private string _regKey = "";
    private string _room = "";
    private string _detail = "";
    private IpLookupResult? _ipLookup;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string HeaderText { get => _headerText; set => Set(ref _headerText, value); }

    public string BodyText { get => _bodyText; set => Set(ref _bodyText, value); }

    public string TimeStripped { get => _timeStripped; set => Set(ref _timeStripped, value); }

    public string IconKind { get => _iconKind; set => Set(ref _iconKind, value); }

    public string AccentColorHex { get => _accentColorHex; set => Set(ref _accentColorHex, value); }

    public bool AnimateIn { get => _animateIn; set => Set(ref _animateIn, value); }

    public string CopyText { get => _copyText; set => Set(ref _copyText, value); }

    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }

    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

    public string FontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }

    public string FontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }

    public bool IsSignOnShape { get => _isSignOnShape; set => Set(ref _isSignOnShape, value); }

    public string IP { get => _ip; set => Set(ref _ip, value); }

    public string RegKey { get => _regKey; set => Set(ref _regKey, value); }

    public string Room { get => _room; set => Set(ref _room, value); }

    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public IpLookupResult? IpLookup { get => _ipLookup; set => Set(ref _ipLookup, value); }

    // Only a real change is announced, because every announcement makes the bound card redraw.
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Where an IP address is, as the tooltip of the address chip shows it. It arrives after the card
/// is shown, so AdminCardData.IpLookup starts out null.
/// </summary>
public sealed class IpLookupResult
{
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Isp { get; set; } = "";
}
