/*
 * Picks the admin card template for items that are AdminCardData and returns null for any other
 * item, so other items get no template from this selector.
 */
using System.Windows;
using System.Windows.Controls;
using LogCastle.Models;

namespace LogCastle.Views
{
    public sealed class AdminCardTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AdminCardTemplate { get; set; } = null!;

        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            if (item is AdminCardData)
                return AdminCardTemplate;

            return null;
        }
    }
}
