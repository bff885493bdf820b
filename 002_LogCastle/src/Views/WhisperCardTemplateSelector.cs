using System.Windows;
using System.Windows.Controls;
using LogCastle.Models;

namespace LogCastle.Views
{
 /// <summary>
 /// DataTemplateSelector for the whisper card. Maps any
 /// <see cref="WhisperCardData"/> instance to the whisper template;
 /// everything else falls through to null.
 /// </summary>
 public sealed class WhisperCardTemplateSelector : DataTemplateSelector
 {
 public DataTemplate WhisperCardTemplate { get; set; }

 public override DataTemplate SelectTemplate(object item, DependencyObject container)
 {
 // Returning null lets the items control fall back to its default presentation for that item.
 return item is WhisperCardData ? WhisperCardTemplate : null;
 }
 }
}
