using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;
using LogCastle.Models;

namespace LogCastle.Views
{
 /// <summary>
 /// One whispered (private) message as an inline conversation bubble: avatar,
 /// name + time, and the message text, followed by a translation marker when
 /// the message was translated. Built by hand in code: it carries a
 /// <see cref="WhisperCardData"/> in its DataContext, builds its tree on
 /// bind, and keeps it live through PropertyChanged.
 ///
 /// A whisper the user sent (with Unified Chat off) uses the avatar-RIGHT
 /// layout with right-aligned text; everything else uses the avatar-LEFT
 /// layout with left-aligned text.
 /// </summary>
 public sealed class WhisperCardView : UserControl
 {
 // ------------------------------------------------------------------
 //   ELEMENTS — built once in the constructor, reused for the whole card
 // ------------------------------------------------------------------
 private readonly Grid _rootGrid;
 private readonly Border _avatarBorder;
 private readonly PackIcon _avatarIcon;
 private readonly TextBlock _hoverTime;
 private readonly Grid _avatarGrid;
 private readonly StackPanel _headerPanel;
 private readonly TextBlock _nameBlock;
 private readonly TextBlock _timeBlock;
 private readonly RichTextBox _body;
 private readonly Paragraph _bodyPara;
 private readonly StackPanel _contentPanel;

 private static readonly DoubleAnimation HoverFadeIn;
 private static readonly DoubleAnimation HoverFadeOut;

 /// <summary>
 /// The closure captures the object it subscribed to, so unsubscribing detaches from that object
 /// even after _boundData has moved on.
 /// </summary>
 private Action _unsubscribeINPC;
 private WhisperCardData _boundData;

 public WhisperCardView()
 {
 // Density profile captured at construction.
 var density = LogCastle.Services.DensityProfile.ForCurrent();

 _avatarBorder = new Border
 {
 Name = "avatarBorder",
 Width = density.AvatarSize,
 Height = density.AvatarSize,
 CornerRadius = new CornerRadius(density.AvatarCornerRadius),
 HorizontalAlignment = HorizontalAlignment.Center,
 VerticalAlignment = VerticalAlignment.Top,
 };

 _avatarIcon = new PackIcon
 {
 Width = density.WhisperAvatarIconSize,
 Height = density.WhisperAvatarIconSize,
 Foreground = Brushes.White,
 HorizontalAlignment = HorizontalAlignment.Center,
 VerticalAlignment = VerticalAlignment.Center,
 };
 _avatarBorder.Child = _avatarIcon;

 // The hover time starts hidden. It is made visible only for grouped cards, where it stands in for
 // the collapsed header.
 _hoverTime = new TextBlock
 {
 FontSize = 8,
 Opacity = 0,
 FontFamily = new FontFamily("Roboto"),
 TextAlignment = TextAlignment.Center,
 Visibility = Visibility.Collapsed,
 };
 _hoverTime.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

 _avatarGrid = new Grid
 {
 VerticalAlignment = VerticalAlignment.Top,
 Margin = new(0, density.AvatarTopMargin, 0, 0),
 };
 _avatarGrid.Children.Add(_avatarBorder);
 _avatarGrid.Children.Add(_hoverTime);

 _nameBlock = new TextBlock
 {
 FontWeight = FontWeights.SemiBold,
 FontSize = density.NameFontSize,
 VerticalAlignment = VerticalAlignment.Center,
 };

 _timeBlock = new TextBlock
 {
 FontSize = density.TimeFontSize,
 Opacity = 0.45,
 VerticalAlignment = VerticalAlignment.Center,
 };
 _timeBlock.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");

 _headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, density.HeaderBottomMargin) };
 _headerPanel.Children.Add(_nameBlock);
 _headerPanel.Children.Add(_timeBlock);

 // The body is read-only, but it stays document-enabled so inline UI such as the translation
 // marker works. With scrollbars disabled, the box sizes to its content.
 _body = new RichTextBox
 {
 Name = "whisperBody",
 FontFamily = new FontFamily("Roboto"),
 FontSize = density.BodyFontSize,
 Padding = new Thickness(0),
 BorderThickness = new Thickness(0),
 Background = Brushes.Transparent,
 IsReadOnly = true,
 IsDocumentEnabled = true,
 IsTabStop = false,
 FocusVisualStyle = null,
 ContextMenu = null,
 FlowDirection = System.Windows.FlowDirection.LeftToRight,
 IsUndoEnabled = false,
 };
 System.Windows.Controls.SpellCheck.SetIsEnabled(_body, false);
 _body.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MaterialDesignBody");
 System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(_body, System.Windows.Controls.ScrollBarVisibility.Disabled);
 System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_body, System.Windows.Controls.ScrollBarVisibility.Disabled);

 _bodyPara = new Paragraph
 {
 Margin = new Thickness(0),
 Padding = new Thickness(0),
 };
 // A zero PagePadding removes the document's default padding, so the body text lines up with the
 // header.
 var doc = new FlowDocument { PagePadding = new Thickness(0) };
 doc.Blocks.Add(_bodyPara);
 _body.Document = doc;

 _contentPanel = new StackPanel { Orientation = Orientation.Vertical };
 _contentPanel.Children.Add(_headerPanel);
 _contentPanel.Children.Add(_body);

 _rootGrid = new Grid { Background = Brushes.Transparent };

 Content = _rootGrid;

 DataContextChanged += OnDataContextChanged;
 Loaded += OnLoaded;
 Unloaded += OnUnloaded;
 MouseEnter += (_, _) => _hoverTime.BeginAnimation(UIElement.OpacityProperty, HoverFadeIn);
 MouseLeave += (_, _) => _hoverTime.BeginAnimation(UIElement.OpacityProperty, HoverFadeOut);
 Margin = new Thickness(0, density.CardTopGap, 0, 0);
 }

 static WhisperCardView()
 {
 // These animations are static and shared by every card. Fade in goes 0 to 0.55 over 180 ms and
 // holds, and fade out goes 0.55 to 0 over 250 ms, back to the base opacity 0.
 HoverFadeIn = new DoubleAnimation(0, 0.55, TimeSpan.FromMilliseconds(180));
 HoverFadeOut = new DoubleAnimation(0.55, 0, TimeSpan.FromMilliseconds(250)) { FillBehavior = FillBehavior.Stop };
 }

 // ------------------------------------------------------------------
 //   LIFECYCLE
 // ------------------------------------------------------------------

 // Changes made while unloaded were not observed, so the card is rebuilt from its data.
 private void OnLoaded(object sender, RoutedEventArgs e)
 {
 SubscribeINPC();
 if (_boundData != null) RebuildFull(_boundData);
 }

 private void OnUnloaded(object sender, RoutedEventArgs e) => UnsubscribeINPC();

 private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
 {
 // The old data object is detached first so its changes no longer reach this card. This also
 // covers a null or foreign DataContext, which returns below with nothing bound.
 UnsubscribeINPC();
 _boundData = null;

 if (DataContext is not WhisperCardData data) return;

 _boundData = data;

 // An unloaded card subscribes later, in OnLoaded.
 if (IsLoaded) SubscribeINPC();

 RebuildFull(data);

 if (IsLoaded)
 {
 if (data.AnimateIn)
 {
 // The fade starts from 0 by itself; a stopped fade falls back to the base opacity, which must stay 1.
 BeginAnimation(UIElement.OpacityProperty,
 new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { FillBehavior = FillBehavior.Stop });
 }
 else
 {
 // A recycled card may have been left at opacity 0, so this resets it to fully visible.
 Opacity = 1;
 }
 }
 }

 // ------------------------------------------------------------------
 //   INPC HANDLING
 //
 //   Font, glow and copy-text changes are applied in place; any other
 //   property change rebuilds the body.
 // ------------------------------------------------------------------
 private void SubscribeINPC()
 {
 if (_boundData == null) return;
 // This guard stops a second Loaded from subscribing the same handler twice.
 if (_unsubscribeINPC != null) return;

 var data = _boundData;
 data.PropertyChanged += OnDataPropertyChanged;
 _unsubscribeINPC = () => data.PropertyChanged -= OnDataPropertyChanged;
 }

 private void UnsubscribeINPC()
 {
 _unsubscribeINPC?.Invoke();
 _unsubscribeINPC = null;
 }

 private void OnDataPropertyChanged(object sender, PropertyChangedEventArgs ev)
 {
 if (!IsLoaded) return;
 // Events from a data object this card no longer shows are ignored.
 if (!ReferenceEquals(_boundData, sender)) return;

 var data = (WhisperCardData)sender;
 switch (ev.PropertyName)
 {
 // Update in place; don't blow away the body.
 case nameof(WhisperCardData.CopyText):
 Tag = data.CopyText;
 break;
 case nameof(WhisperCardData.FontSize):
 _body.FontSize = data.FontSize;
 break;
 case nameof(WhisperCardData.FontFamily):
 _body.FontFamily = new System.Windows.Media.FontFamily(data.FontFamily);
 break;
 case nameof(WhisperCardData.FontWeight):
 _body.FontWeight = ParseFontWeight(data.FontWeight);
 break;
 case nameof(WhisperCardData.FontStyle):
 _body.FontStyle = ParseFontStyle(data.FontStyle);
 break;
 case nameof(WhisperCardData.GlowColorHex):
 ApplyGlow(data.GlowColorHex);
 break;

 // Anything else rebuilds the body.
 default:
 // Tag is refreshed here too, because the copy text can change together with the body.
 RebuildBody(data);
 Tag = data.CopyText;
 break;
 }
 }

 // ------------------------------------------------------------------
 //   FULL REBUILD — on bind; re-lays out when the sent state flips
 // ------------------------------------------------------------------
 private void RebuildFull(WhisperCardData data)
 {
 // Tag carries the copy text for whoever reads it from the card.
 Tag = data.CopyText;

 var density = LogCastle.Services.DensityProfile.ForCurrent();

 // Metrics are applied before ApplyLayout. On the first bind _currentIsSent is null, so no column
 // width is set here; ApplyLayout sets it instead.
 ApplyDensityMetrics(density);

 // A whisper the user SENT flips to the avatar-RIGHT presentation unless
 // Unified Chat is on; everything else keeps the avatar-LEFT presentation.
 var isSent = data.IsSent && !App.Settings.Config.UnifiedChat;

 // _currentIsSent starts as null, so the first bind always lays out. After that ApplyLayout runs
 // only when the side flips, since it clears and rebuilds the grid.
 if (_currentIsSent != isSent)
 {
 ApplyLayout(isSent);
 _currentIsSent = isSent;
 }

 CardTemplateHelper.ApplyAvatarAppearance(_avatarBorder, data.NameColor);
 _avatarIcon.Kind = ParseIconKind(data.IconKind);

 // Grouped cards hide the name header and the avatar, and show the hover time in their place.
 var showHeader = !data.IsGrouped;
 _headerPanel.Visibility = showHeader ? Visibility.Visible : Visibility.Collapsed;
 _avatarBorder.Visibility = showHeader ? Visibility.Visible : Visibility.Collapsed;
 _hoverTime.Visibility = data.IsGrouped ? Visibility.Visible : Visibility.Collapsed;

 // For example, "Bob: " becomes "Bob".
 _nameBlock.Text = data.UserName.TrimEnd(':').Trim();
 _nameBlock.Foreground = BrushFromHex(data.NameColor);

 // The leading space separates the time from the name, because the header panel has no spacing.
 _timeBlock.Text = " " + data.TimeStripped;
 _hoverTime.Text = data.TimeShort;

 _hoverTime.HorizontalAlignment = isSent
 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
 _hoverTime.VerticalAlignment = isSent
 ? VerticalAlignment.Bottom : VerticalAlignment.Top;
 _hoverTime.Margin = isSent ? new Thickness(0, 0, 6, 2) : new Thickness(0);

 _headerPanel.HorizontalAlignment = isSent
 ? HorizontalAlignment.Right : HorizontalAlignment.Left;

 _body.Margin = isSent
 ? new Thickness(0, 0, 4, 0)
 : new Thickness(0, 0, 8, 0);
 _bodyPara.TextAlignment = isSent ? TextAlignment.Right : TextAlignment.Left;

 // Grouped cards sit flush against the previous card.
 Margin = new Thickness(0, data.IsGrouped ? 0 : density.CardTopGap, 0, 0);

 _body.FontFamily = new System.Windows.Media.FontFamily(data.FontFamily);
 _body.FontSize = data.FontSize;
 _body.FontWeight = ParseFontWeight(data.FontWeight);
 _body.FontStyle = ParseFontStyle(data.FontStyle);
 ApplyGlow(data.GlowColorHex);

 RebuildBody(data);
 }

 /// <summary>
 /// Updates the card's layout metrics (avatar size, fonts, margins and the
 /// avatar column width) from a DensityProfile.
 ///
 /// MUST only touch geometry properties.
 /// </summary>
 internal void ApplyDensityMetrics(LogCastle.Services.DensityProfile d)
 {
 _avatarBorder.Width = d.AvatarSize;
 _avatarBorder.Height = d.AvatarSize;
 _avatarBorder.CornerRadius = new CornerRadius(d.AvatarCornerRadius);
 _avatarIcon.Width = d.WhisperAvatarIconSize;
 _avatarIcon.Height = d.WhisperAvatarIconSize;
 _avatarGrid.Margin = new Thickness(0, d.AvatarTopMargin, 0, 0);

 _nameBlock.FontSize = d.NameFontSize;
 _timeBlock.FontSize = d.TimeFontSize;

 _headerPanel.Margin = new Thickness(0, 0, 0, d.HeaderBottomMargin);

 // In the sent layout the avatar lives in the third column rather than
 // the first one.
 if (_currentIsSent == true && _rootGrid.ColumnDefinitions.Count >= 3)
 _rootGrid.ColumnDefinitions[2].Width = new GridLength(d.AvatarColumnWidth);
 else if (_currentIsSent == false && _rootGrid.ColumnDefinitions.Count >= 1)
 _rootGrid.ColumnDefinitions[0].Width = new GridLength(d.AvatarColumnWidth);
 }

 /// <summary>
 /// Whether the card currently uses the sent (avatar-RIGHT) 3-column grid
 /// shape instead of the avatar-LEFT one; null until the first layout.
 /// </summary>
 private bool? _currentIsSent;

 private void ApplyGlow(string glowColorHex)
 {
 if (string.IsNullOrEmpty(glowColorHex))
 {
 _body.Effect = null;
 return;
 }

 try
 {
 // A colour string that cannot be parsed throws, and the catch below turns that into no glow.
 var c = (Color)ColorConverter.ConvertFromString(glowColorHex);
 _body.Effect = new DropShadowEffect
 {
 Color = c,
 BlurRadius = 8,
 ShadowDepth = 0,
 Opacity = 0.6,
 };
 }
 catch
 {
 _body.Effect = null;
 }
 }

 // ------------------------------------------------------------------
 //   BODY REBUILD — via ChatCardViewInlineBuilder
 //
 //   TranslatedInlines is used when present, otherwise Inlines.
 // ------------------------------------------------------------------
 private void RebuildBody(WhisperCardData data)
 {
 _bodyPara.Inlines.Clear();

 // When translated inlines exist they replace the original inlines entirely; the two are never
 // mixed.
 var source = data.TranslatedInlines ?? data.Inlines;
 foreach (var descr in source)
 {
 var inl = ChatCardViewInlineBuilder.BuildInline(descr);
 // Descriptors that build to null are skipped.
 if (inl == null) continue;

 try
 {
 _bodyPara.Inlines.Add(inl);
 }
 catch
 {
 // Defensive catch keeps one bad inline from breaking the whole body.
 }
 }

 // Translation-available marker after the body when there's a
 // translatable original.
 if (data.HasTranslation && !string.IsNullOrEmpty(data.OriginalBodyForTranslation))
 {
 // The space keeps the marker from touching the last word.
 _bodyPara.Inlines.Add(new Run(" "));
 _bodyPara.Inlines.Add(new InlineUIContainer(
 ChatCardViewInlineBuilder.BuildTranslationIcon(
 data.OriginalBodyForTranslation, data.UserName))
 {
 BaselineAlignment = BaselineAlignment.Center,
 });
 }
 }

 // ------------------------------------------------------------------
 //   LAYOUT
 // ------------------------------------------------------------------
 private void ApplyLayout(bool isSent)
 {
 var density = LogCastle.Services.DensityProfile.ForCurrent();

 _rootGrid.Children.Clear();
 _rootGrid.ColumnDefinitions.Clear();

 // The hover time moves between the avatar grid (left layout) and root column 0 (sent layout). It
 // has to leave the avatar grid before it can be added to the root grid; the root grid's Clear
 // above has already released it from there.
 if (_avatarGrid.Children.Contains(_hoverTime))
 _avatarGrid.Children.Remove(_hoverTime);

 if (isSent)
 {
 _rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
 _rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
 _rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(density.AvatarColumnWidth) });

 Grid.SetColumn(_hoverTime, 0);
 Grid.SetColumn(_contentPanel, 1);
 Grid.SetColumn(_avatarGrid, 2);

 _rootGrid.Children.Add(_hoverTime);
 _rootGrid.Children.Add(_contentPanel);
 _rootGrid.Children.Add(_avatarGrid);
 }
 else
 {
 _rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(density.AvatarColumnWidth) });
 _rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

 _avatarGrid.Children.Add(_hoverTime);

 Grid.SetColumn(_avatarGrid, 0);
 Grid.SetColumn(_contentPanel, 1);

 _rootGrid.Children.Add(_avatarGrid);
 _rootGrid.Children.Add(_contentPanel);
 }
 }

 // ------------------------------------------------------------------
 //   HELPERS
 // ------------------------------------------------------------------
 private static PackIconKind ParseIconKind(string name)
 {
 // Unknown or null icon names fall back to one fixed kind.
 return Enum.TryParse<PackIconKind>(name, out var kind)
 ? kind
 : (PackIconKind)4548;
 }

 private static SolidColorBrush BrushFromHex(string hex)
 {
 try
 {
 // Null or unparsable input falls back to white. Freezing makes the brush immutable and shareable.
 var color = (Color)ColorConverter.ConvertFromString(hex);
 var brush = new SolidColorBrush(color);
 brush.Freeze();
 return brush;
 }
 catch
 {
 return Brushes.White;
 }
 }

 /// <summary>
 /// Null or unrecognised names give Regular.
 /// </summary>
 private static FontWeight ParseFontWeight(string name) => name switch
 {
 "Thin" => FontWeights.Thin,
 "ExtraLight" => FontWeights.ExtraLight,
 "Light" => FontWeights.Light,
 "Regular" => FontWeights.Regular,
 "Medium" => FontWeights.Medium,
 "SemiBold" => FontWeights.SemiBold,
 "Bold" => FontWeights.Bold,
 "ExtraBold" => FontWeights.ExtraBold,
 "Black" => FontWeights.Black,
 _ => FontWeights.Regular,
 };

 private static FontStyle ParseFontStyle(string name) => name switch
 {
 "Italic" => FontStyles.Italic,
 "Oblique" => FontStyles.Oblique,
 _ => FontStyles.Normal,
 };
 }
}
