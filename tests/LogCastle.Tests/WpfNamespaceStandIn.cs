// Models/AdminEvent.cs carries a using of this WPF namespace although it uses none of its types.
// Declaring the namespace here lets the tests link that file without WPF.
namespace System.Windows.Media.Imaging
{
}
