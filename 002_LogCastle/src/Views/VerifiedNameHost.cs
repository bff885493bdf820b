using System;
using System.Windows;
using System.Windows.Controls;
 using LogCastle.Helpers;

namespace LogCastle.Views
{
 /// <summary>
 /// Display element that puts a host's name and the verification chrome side
 /// by side, so every surface that lists names can show the same
 /// "✓ name" rendering by instantiating one of these per name slot.
 ///
 /// How it picks up a verification: subscribes to a 1 s tick while loaded and
 /// on each fire looks up <c>serverName|palaceName</c> in
 /// <c>App.State.VerifiedPairings</c>.
 ///
 /// Layout when no pairing: just the name TextBlock.
 /// Layout when paired: a horizontal StackPanel with the same name TextBlock
 /// at the front and the verification chrome at the back.
 ///
 /// The name TextBlock is OWNED by the caller — they configure font size,
 /// foreground, layout, etc. on it directly. This wrapper just inserts /
 /// removes the chrome alongside it when the pair state changes.
 /// </summary>
 public sealed class VerifiedNameHost : ContentControl
 {
 private string _serverName;
 private string _palaceName;
 private readonly TextBlock _nameBlock;
 private IDisposable _tickSub;

 /// <summary>
 /// Sentinel that no real colour value will ever hold. Assigned to
 /// _lastColorHex on a rebind so the next Refresh always lays out.
 /// </summary>
 private const string NeverRefreshed = "\uFFFF";

 /// <summary>
 /// Memoized last colour for this host. Caching the colour string lets
 /// Refresh bail out immediately when nothing changed.
 /// </summary>
 private string _lastColorHex = "";

 /// <summary>
 /// The name block stays owned by the caller, so this host only re-parents it and never restyles
 /// it. The trailing Refresh lays out the chrome before the first Loaded, so a host that is never
 /// loaded still shows its pairing once.
 /// </summary>
 public VerifiedNameHost(string serverName, string palaceName, TextBlock nameBlock)
 {
 _serverName = serverName;
 _palaceName = palaceName;
 _nameBlock = nameBlock;

 Content = _nameBlock;
 // Refresh runs right after hooking because the pairing may have changed while the host was
 // unloaded and not ticking.
 Loaded += (_, _) => { HookTick(); Refresh(); };
 Unloaded += (_, _) => UnhookTick();
 Refresh();
 }

 /// <summary>
 /// Re-bind to a different (server, palace) pair without rebuilding the
 /// host, so a recycled row keeps its existing tick subscription.
 ///
 /// The <see cref="_nameBlock"/> is detached from whatever parent we put
 /// it inside before the rebuild, so it never ends up dual-parented.
 /// </summary>
 public void Bind(string serverName, string palaceName)
 {
 if (string.Equals(_serverName, serverName, System.StringComparison.Ordinal)
 && string.Equals(_palaceName, palaceName, System.StringComparison.Ordinal))
 {
 // Same target — nothing to rebind.
 return;
 }

 _serverName = serverName;
 _palaceName = palaceName;

 // Detach the name block from whichever parent currently holds it (the
 // chrome panel from the previous binding, or nothing if we were going
 // through the no-chrome path), then re-host.
 DetachNameFromCurrentParent();
 Content = _nameBlock;
 // The sentinel defeats the equality check in Refresh. Without it, a new pair with the same colour
 // as the old one would leave the bare name just re-hosted above, with no chrome.
 _lastColorHex = NeverRefreshed;   // force full relayout
 Refresh();
 }

 private void HookTick()
 {
 // Loaded can fire more than once, so this guard keeps one host from registering two ticks.
 if (_tickSub != null) return;
 _tickSub = App.State.Ticks.Register(TimeSpan.FromSeconds(1.0), Refresh, "VerifiedNameHost.Refresh");
 }

 private void UnhookTick()
 {
 _tickSub?.Dispose();
 _tickSub = null;
 }

 /// <summary>
 /// Looks up the current pairing colour and lays out the name with or
 /// without the chrome when it changed.
 /// </summary>
 private void Refresh()
 {
 // For server "a" and palace "b" the key is "a|b".
 var key = _serverName + "|" + _palaceName;
 var colorHex = "";
 if (App.State.VerifiedPairings.TryGetValue(key, out var hex))
 colorHex = hex ?? "";

 // Bail if colour hasn't changed since last refresh.
 if (colorHex == _lastColorHex) return;
 // _lastColorHex starts as "", so an unpaired host skips its first layout; the constructor has
 // already set Content to the bare name.
 _lastColorHex = colorHex;

 // Detach the name block from any previous parent before re-parenting.
 DetachNameFromCurrentParent();

 if (string.IsNullOrEmpty(colorHex))
 {
 // Unpaired → just the bare name.
 Content = _nameBlock;
 return;
 }

 var chrome = VerifiedChrome.Build(colorHex);

 // Wrap in a tiny StackPanel so the chrome and the name share one
 // Content slot, with the chrome following the name.
 var row = new StackPanel { Orientation = Orientation.Horizontal };
 row.Children.Add(_nameBlock);
 row.Children.Add(chrome);
 Content = row;
 }

 /// <summary>
 /// Remove <see cref="_nameBlock"/> from whichever parent currently holds
 /// it so the new parent can absorb it cleanly.
 /// </summary>
 private void DetachNameFromCurrentParent()
 {
 // A WPF element can have only one logical parent. The name block must leave its old parent before
 // it is put into the next one.
 if (ReferenceEquals(Content, _nameBlock))
 {
 Content = null;
 return;
 }
 if (Content is StackPanel sp && sp.Children.Contains(_nameBlock))
 {
 sp.Children.Remove(_nameBlock);
 return;
 }
 // Anything else — nothing to do.
 }
 }
}
