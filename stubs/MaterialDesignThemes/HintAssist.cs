// Stand-in for the MaterialDesignThemes package: the hint of an input control, shown here as its
// tooltip so that the text the code sets reaches the user.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist),
        new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement fe) fe.ToolTip = e.NewValue; }));

    public static void SetHint(DependencyObject element, object hint) => element.SetValue(HintProperty, hint);

    public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
}
