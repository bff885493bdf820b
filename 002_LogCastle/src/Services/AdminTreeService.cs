using System.Windows.Controls;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>
/// The admin summary of the left drawer: the open tab's admin cards grouped by their header (a
/// sign-on header names the user, so each user's sign-ons share a node). Clicking an entry shows
/// its card in the tab's admin pane.
/// </summary>
public sealed class AdminTreeService
{
    private readonly TreeView _tree;
    private UserControl? _view;

    public AdminTreeService(TreeView tree)
    {
        _tree = tree;
        _tree.SelectedItemChanged += (_, e) =>
        {
            if (e.NewValue is not TreeViewItem { Tag: AdminCardData card } || _view?.FindName("icAdmin0c") is not ListBox list) return;
            if (_view.FindName("tabAdmin0c") is TabItem pane) pane.IsSelected = true;
            list.ScrollIntoView(card);
        };
    }

    public void Rebuild(UserControl? view)
    {
        _view = view;
        _tree.Items.Clear();
        if (view?.FindName("icAdmin0c") is not ListBox list) return;
        foreach (var group in list.Items.OfType<AdminCardData>().GroupBy(a => a.HeaderText).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var node = new TreeViewItem { Header = $"{group.Key} ({group.Count()})" };
            foreach (var card in group)
                node.Items.Add(new TreeViewItem { Header = $"{card.TimeStripped}  {card.BodyText}", Tag = card });
            _tree.Items.Add(node);
        }
    }
}
