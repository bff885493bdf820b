/*
 * Renders chat events as cards in a tab's panes and keeps each pane's scroll position and "new
 * messages" banner in step. Enter and leave events go through a per-tab, per-verb burst state
 * machine. A first event makes a single card and leaves a pending entry. A second event within the
 * burst window swaps that card for a multi-name burst pill. A "left" arriving within 4 seconds of
 * a live "entered" replaces the enter card with one "passed through" card. Every card is placed by
 * AddToModernListBox or AppendToVirtualizedList, which pick the container and decide on scrolling
 * now or flagging a scroll for when the tab is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LogCastle.Helpers;
using LogCastle.Models;
using LogCastle.Services;

namespace LogCastle.Views;

public static partial class ChatRenderer
{
    // ── Entered/Left opposing consolidation ─────────────────────────────────────

    static void RenderEnterLeavePill(string uid, ParsedMessage msg, AppState state,
                                     string verb, string iconKind, string pillColor,
                                     LogCastleConfig cfg)
    {
        // An event with no user name produces no card and leaves all burst and enter-tracking
        // state unchanged.
        var name = msg.UserName; if (string.IsNullOrEmpty(name)) return;
        // Both keys come from the same tab and verb. The burst key holds a BurstState for a
        // multi-name pill, and the pending key holds a BurstPending for a lone card that is
        // waiting for a second name.
        var bkey     = BurstKey(uid, verb);
        var pendKey  = PendingKey(uid, verb);
        // A tab with no entry in TabLoadingState counts as live, not loading.
        var isLoading = state.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        // Live events are timed by the clock. During a load the stripped timestamp is tried
        // against the four formats in order and the first match wins. For example, "9:05 PM" fails
        // "h:mm:ss tt" and matches "h:mm tt", giving 21:05 on the current date. If nothing
        // matches, the clock time is kept.
        var msgTime   = state.TimeProvider.GetUtcNow().UtcDateTime;
        if (isLoading && !string.IsNullOrEmpty(msg.TimestampStripped))
        {
            foreach (var fmt in new[] { "h:mm:ss tt", "h:mm tt", "H:mm:ss", "H:mm" })
                if (DateTime.TryParseExact(msg.TimestampStripped, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var pd)) { msgTime = pd; break; }
        }
        // The same per-tab, per-user key indexes both LastEnterEvent and LastEnterPill, so the two
        // maps always refer to the same enter card.
        var enterKey = uid + "|" + name;

        // Opposing consolidation: "left" shortly after "entered" → merge into single "passed through" card.
        // Only for live events, not while the tab is loading.
        if (verb == "left" && !isLoading && state.LastEnterEvent.TryGetValue(enterKey, out var lastEnter))
        {
            // The gap is measured against the clock rather than msgTime, which only holds because
            // this branch runs for live events.
            var gap = state.TimeProvider.GetUtcNow().UtcDateTime - lastEnter;
            // The window is inclusive. An enter at 10:00:00 followed by a leave at 10:00:04
            // merges, while a leave at 10:00:05 gets its own "left" card.
            if (gap.TotalSeconds <= 4)   // 4-second window
            {
                // The enter record is consumed here, so a second quick "left" for the same user
                // cannot merge again.
                state.LastEnterEvent.TryRemove(enterKey, out _);

                // Find enter pill directly via WeakReference; skipped if the target has been GC'd.
                FrameworkElement? enterPill = null;
                // If the weak target has been collected, nothing is removed from the view, but the
                // "passed through" card is still added below.
                if (state.LastEnterPill.TryGetValue(enterKey, out var enterPillRef) && enterPillRef.TryGetTarget(out var ep))
                {
                    enterPill = ep;
                    state.LastEnterPill.TryRemove(enterKey, out _);
                }
                var oldUc   = TabManager?.GetUserControl(uid);
                var contLB  = oldUc?.FindName("icChat0a") as ListBox;
                var contRTB = oldUc?.FindName("MainMessage0a") as RichTextBox;

                // Remove from the appropriate container (enterPill is virtualised in icChat0a). A
                // burst pill shared with others only loses this name.
                if (enterPill != null && !BurstPillService.RemoveNameFromBurst(enterPill, name))
                {
                    // Removal is tried in order: first the bound ObservableCollection, then the
                    // unbound Items list, then the RichTextBox blocks. A pill in none of them is
                    // left where it is.
                    if (contLB?.ItemsSource is System.Collections.ObjectModel.ObservableCollection<object> virt && virt.Contains(enterPill))
                        virt.Remove(enterPill);
                    else if (contLB?.ItemsSource == null && contLB?.Items.Contains(enterPill) == true)
                        contLB.Items.Remove(enterPill);
                    else if (contRTB != null)
                    {
                        BlockUIContainer? blkContainer = null;
                        // The blocks are scanned linearly and the first container that wraps the
                        // pill is removed.
                        foreach (Block b in contRTB.Document.Blocks)
                            if (b is BlockUIContainer c && c.Child == enterPill) { blkContainer = c; break; }
                        if (blkContainer != null) contRTB.Document.Blocks.Remove(blkContainer);
                    }
                }

                // Clear entered burst context so new sign-ins for this user don't join the stale burst
                {
                    // The pending "entered" entry is dropped whatever name it holds, so the next
                    // sign-in starts a fresh card. An active burst only loses this name from its
                    // list, since its pill was already updated above.
                    var enteredBkey = BurstKey(uid, "entered");
                    var enteredPkey = PendingKey(uid, "entered");
                    state.BurstState.TryRemove(enteredPkey, out _);
                    if (state.BurstState.TryGetValue(enteredBkey, out var _bv))
                        if (_bv is BurstState _bs) _bs.Names?.Remove(name);
                }

                // Create opposing-passage arrow card  →  #1A808080
                var opCard = BurstPillService.CreateEventPill(name + " passed through", "AccountArrowRight",
                                                              "#1A808080", msg.TimestampStripped, cfg.CardAnimations && !isLoading);
                // Returning here keeps the "left" out of the left-burst state, so it cannot group
                // with later departures.
                AddToModernListBox(uid, opCard, "icChat0a", "svChat0a", "MainMessage0a");
                return;
            }
        }

        // Expire burst state once the message time is outside the burst window.
        BurstState? burst = null;
        // A burst stays active only while msgTime is within BurstWindowSeconds of its last
        // addition. A stale entry is removed, so the event falls through to the pending or
        // single-card path.
        if (state.BurstState.TryGetValue(bkey, out var bv) && bv is BurstState bs)
        {
            var gap = msgTime - bs.LastTime;
            if (gap.TotalSeconds <= BurstWindowSeconds) burst = bs;
            else state.BurstState.TryRemove(bkey, out _);
        }
        // A pending entry is only checked for expiry when no burst is active. An expired one is
        // removed, so this event starts a new single card.
        if (burst == null && state.BurstState.TryGetValue(pendKey, out var pv) && pv is BurstPending pp)
        {
            var gap = msgTime - pp.LastTime;
            if (gap.TotalSeconds > BurstWindowSeconds) state.BurstState.TryRemove(pendKey, out _);
        }

        // LastTime moves with each join, so a burst keeps growing as long as every arrival falls
        // within the window of the previous one, even if the whole run is longer than one window.
        if (burst is not null)
        {
            burst.LastTime = msgTime;
            BurstPillService.AddNameToBurst(burst.Pill, name, msg.TimestampStripped);
            if (verb == "entered" && !isLoading)
            {
                // Pointing the enter record at the shared burst pill lets a quick "left" remove
                // just this name through RemoveNameFromBurst.
                state.LastEnterEvent[enterKey] = state.TimeProvider.GetUtcNow().UtcDateTime;
                state.LastEnterPill[enterKey]  = new System.WeakReference<FrameworkElement>(burst.Pill);
            }
            return;
        }

        // Reaching here means no burst is active and a pending lone card is still in its window.
        // The card is replaced by a two-name burst pill.
        if (state.BurstState.TryGetValue(pendKey, out var pendVal) && pendVal is BurstPending pend)
        {
            // Second in burst — remove first card from the list.
            state.BurstState.TryRemove(pendKey, out _);

            // Find the tab's ListBox/paragraph to refresh by reference.
            var oldUc    = TabManager?.GetUserControl(uid);
            var contLB   = oldUc?.FindName("icChat0a") as ListBox;
            var contRTB  = oldUc?.FindName("MainMessage0a") as RichTextBox;
            // The list box's own Items is used only when it has no ItemsSource, because Items
            // cannot be changed while a source is bound.
            var observable = contLB?.ItemsSource as System.Collections.ObjectModel.ObservableCollection<object>;
            if (observable != null && observable.Contains(pend.Pill))
                observable.Remove(pend.Pill);
            else if (contLB?.ItemsSource == null && contLB?.Items.Contains(pend.Pill) == true)
                contLB.Items.Remove(pend.Pill);
            else if (contRTB != null)
            {
                // RichTextBox — find and remove BlockUIContainer.
                BlockUIContainer? blkContainer = null;
                foreach (Block b in contRTB.Document.Blocks)
                    if (b is BlockUIContainer c && c.Child == pend.Pill) { blkContainer = c; break; }
                if (blkContainer != null) contRTB.Document.Blocks.Remove(blkContainer);
            }

            // Names keep arrival order, with the pending user first and the current user second,
            // both in the pill and in the stored Names list.
            var newBurst = BurstPillService.CreateBurstPill(new List<string> { pend.UserName, name }, verb, pillColor, msg.TimestampStripped, cfg.CardAnimations && !isLoading);
            AddToModernListBox(uid, newBurst, "icChat0a", "svChat0a", "MainMessage0a");
            // The pending key was removed above, so from here this tab and verb are tracked only
            // under the burst key.
            state.BurstState[bkey] = new BurstState { Pill = newBurst, LastTime = msgTime, Names = new List<string> { pend.UserName, name } };
            if (verb == "entered" && !isLoading)
            {
                state.LastEnterEvent[enterKey] = state.TimeProvider.GetUtcNow().UtcDateTime;
                state.LastEnterPill[enterKey]  = new System.WeakReference<FrameworkElement>(newBurst);
                // The first name's own card is gone, so a quick "left" of theirs finds the burst.
                state.LastEnterPill[uid + "|" + pend.UserName] = new System.WeakReference<FrameworkElement>(newBurst);
            }
            return;
        }

        // First event of a possible burst: a single card is shown and saved as pending, so a
        // same-verb event within the window can upgrade it.
        var card = BurstPillService.CreateEventPill(name + " " + verb, iconKind, pillColor, msg.TimestampStripped, cfg.CardAnimations && !isLoading);
        AddToModernListBox(uid, card, "icChat0a", "svChat0a", "MainMessage0a");
        state.BurstState[pendKey] = new BurstPending { Pill = card, UserName = name, LastTime = msgTime };
        if (verb == "entered" && !isLoading)
        {
            state.LastEnterEvent[enterKey] = state.TimeProvider.GetUtcNow().UtcDateTime;
            state.LastEnterPill[enterKey]  = new System.WeakReference<FrameworkElement>(card);
        }
    }

    // ── Sign-off / Sign-on render helpers ────────────────────────────────────────

    static void RenderSignOffPill(string uid, ParsedMessage msg, LogCastleConfig cfg)
    {
        // Sign-off cards skip burst grouping and enter tracking. Each event gets its own card.
        if (string.IsNullOrEmpty(msg.UserName)) return;
        // This reads App.State directly, unlike RenderEnterLeavePill, which receives the state as
        // a parameter.
        var isLoading = App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        var card = BurstPillService.CreateEventPill(msg.UserName + " signed off", "AccountOff", "#1A808080", msg.TimestampStripped, cfg.CardAnimations && !isLoading);
        AddToModernListBox(uid, card, "icChat0a", "svChat0a", "MainMessage0a");
    }

    static void RenderSignOnPill(string uid, ParsedMessage msg, LogCastleConfig cfg)
    {
        // Sign-on cards are built the same way as sign-off cards, differing only in text, icon and
        // colour.
        if (string.IsNullOrEmpty(msg.UserName)) return;
        var isLoading = App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        var card = BurstPillService.CreateEventPill(msg.UserName + " signed on", "AccountArrowRight", "#1A8FB870", msg.TimestampStripped, cfg.CardAnimations && !isLoading);
        AddToModernListBox(uid, card, "icChat0a", "svChat0a", "MainMessage0a");
    }

    // ── Chat tab accent card ──────────────────────────────────────────────────────

    static void RenderChatAccent(string uid, ParsedMessage msg, LogCastleConfig cfg,
                                  string header, string body, string accentColor, string iconKind)
    {
        // As with every card, animation is turned off while the tab is loading history.
        var isLoading = App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        var animate = cfg.CardAnimations && !isLoading;
        // The last string argument is a plain-text form of the card. With timestamp "9:05 PM" and
        // header "Kick" it is "9:05 PM  [Kick]", and with body "bye" it becomes "9:05 PM  [Kick]
        // bye".
        var card = CreateInlineAccentCard(header, body, msg.TimestampStripped, accentColor, iconKind,
                                          string.IsNullOrEmpty(body) ? msg.TimestampStripped + "  [" + header + "]"
                                                                     : $"{msg.TimestampStripped}  [{header}] {body}", false, animate);
        AddToModernListBox(uid, card, "icChat0a", "svChat0a", "MainMessage0a");
    }

    // ── Whispers tab accent card ──────────────────────────────────────────────────

    static void RenderWhisperAccent(MainWindow window, string uid, AppState state,
                                     ParsedMessage msg, LogCastleConfig cfg,
                                     string header, string body, string accentColor,
                                     string iconKind,
                                     bool incrementBadge)
    {
        var isLoading = state.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        var animate = cfg.CardAnimations && !isLoading;
        var card = CreateInlineAccentCard(header, body, msg.TimestampStripped, accentColor, iconKind,
                                          string.IsNullOrEmpty(body) ? msg.TimestampStripped + "  [" + header + "]"
                                                                     : $"{msg.TimestampStripped}  [{header}] {body}", false, animate);
        // Whisper cards go to the whisper pane's list box, scroll viewer and RichTextBox fallback,
        // not the chat pane's.
        AddToModernListBox(uid, card, "icWhisper0b", "svWhisper0b", "MainMessage0b");
        // When asked, the whisper badge goes up by one and the taskbar may flash. Otherwise the
        // card is added silently.
        if (incrementBadge)
        {
            IncrementBadgeAndTriggerMirror(window, uid, state, "badgeWhisper0b", 1);
            FlashTaskbarIfWhisperTabHidden(window, uid);
        }
    }

    // ── Admin tab: rich text paragraphs ───────────────────────────────────────────

    static string BuildAdminHeader(ParsedMessage msg)
    {
        // Only SignOn puts the user's name in the header. Other known types use fixed labels, and
        // any unlisted type falls back to "Admin".
        return msg.AdminEventType switch
        {
            AdminEventType.SignOn    => msg.UserName + " signed on",
            AdminEventType.Wizard    => "Wizard",
            AdminEventType.God       => "God",
            AdminEventType.Owner     => "Owner",
            AdminEventType.Privilege => "Privilege granted",
            AdminEventType.Page      => "Page",
            AdminEventType.PageTracker => "Page from Tracker",
            AdminEventType.PageSystem  => "Page from System",
            AdminEventType.File      => "File",
            _                        => "Admin"
        };
    }

    /// <summary>
    /// Unlisted types reuse the SignOn icon.
    /// </summary>
    static string AdminIconFor(AdminEventType t) => t switch
    {
        AdminEventType.SignOn    => "ShieldAccount",
        AdminEventType.Wizard    => "Wizard",
        AdminEventType.God       => "WeatherSunny",
        AdminEventType.Owner     => "Crown",
        AdminEventType.Privilege => "KeyStar",
        AdminEventType.Page      => "MessageAlert",
        AdminEventType.PageTracker => "MapMarkerPath",
        AdminEventType.PageSystem  => "ServerNetwork",
        AdminEventType.File      => "FileDocument",
        _                        => "ShieldAccount"
    };

    /// <summary>
    /// Admin messages in the legacy RichTextBox use the full Timestamp, not the stripped one,
    /// followed by the body in a colour chosen by event type.
    /// </summary>
    static void RenderLegacyAdminMessage(string uid, ParsedMessage msg, LogCastleConfig cfg)
    {
        // Every type other than Wizard and God, including SignOn and Page, gets the third colour.
        var prefixColor = msg.AdminEventType switch
        {
            AdminEventType.Wizard => "#00BFFF",   // DeepSkyBlue
            AdminEventType.God    => "#FFD700",   // Gold
            _                     => "#FF6347",   // Tomato (Owner/Privilege)
        };
        var para = new Paragraph();
        para.Inlines.Add(CreateRun(msg.Timestamp, "#A0A0A0", true));
        para.Inlines.Add(CreateRun(" " + msg.Body, prefixColor, false));
        AddToLegacyRtb(uid, para, "MainMessage0c");
    }

    // ── Generic: add a visual element to any named container ──────────────────────

    static void AddToModernListBox(string uid, UIElement card, string listBoxName, string scrollViewerName, string rtbFallbackName)
    {
        // A tab without a user control drops the card without raising an error.
        var uc = TabManager?.GetUserControl(uid);
        if (uc is null) return;

        // During load: still add to container (items must be in the list for navigation to work),
        // but skip scroll logic. RestoreTabState handles final scroll position.
        bool isLoading = App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;
        // The loading path skips banners, selection checks and pending-scroll flags entirely.
        if (isLoading)
        {
            var lbLoad  = uc.FindName(listBoxName) as ListBox;
            if (lbLoad is not null)
            {
                // Prefer ObservableCollection fast-path (no CollectionViewSource in bound path).
                if (lbLoad.ItemsSource is System.Collections.ObjectModel.ObservableCollection<object> virt)
                    virt.Add(card);
                else
                    lbLoad.Items.Add(card);
            }
            else
            {
                // The RichTextBox is used during load only when the named list box is missing.
                // Visibility is not checked here.
                var rtbLoad = uc.FindName(rtbFallbackName) as RichTextBox;
                rtbLoad?.Document.Blocks.Add(new BlockUIContainer(card));
            }
            return;
        }

        var lb   = uc.FindName(listBoxName) as ListBox;
        var sv   = ScrollHelper.GetPaneScrollViewer(uc, scrollViewerName);
        var rtb  = uc.FindName(rtbFallbackName) as RichTextBox;
        // Only the three known list boxes have a banner. Any other name gets none, and banner
        // updates are skipped.
        var bannerName = listBoxName switch { "icChat0a" => "scrollBannerChat0a", "icWhisper0b" => "scrollBannerWhisper0b", "icAdmin0c" => "scrollBannerAdmin0c", _ => null };
        var banner = bannerName != null ? uc.FindName(bannerName) as System.Windows.FrameworkElement : null;
        bool isSelected = IsTabSelected(uid);

        // Containers are chosen in order: a visible list box, then a visible RichTextBox, then a
        // hidden list box that is forced visible. If none applies, the card is not added.
        if (lb != null && lb.Visibility == Visibility.Visible)
        {
            // Snapshot position BEFORE adding (synchronous — correct because Add hasn't run yet).
            bool wasAtBottom = sv == null || ScrollHelper.GetCachedAtBottom(sv);

            var observable = lb.ItemsSource as System.Collections.ObjectModel.ObservableCollection<object>;
            if (observable != null) observable.Add(card);
            else lb.Items.Add(card);

            if (isSelected)
            {
                if (wasAtBottom)
                {
                    // Deferred ScrollToBottom at Background priority — fires after layout is complete,
                    // parallel to the virtualized path (AppendToVirtualizedList uses Background priority
                    // so it naturally runs after Delivered+Render passes; Input priority would run BEFORE
                    // layout is measured, causing ScrollToBottom to scroll to wrong position).
                    // Guard: only scroll if still at bottom when it fires (user may have scrolled since).
                    if (sv != null)
                    {
                        var capturedSv = sv;
                        sv.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                            new System.Action(() => {
                                // This is checked again when the callback runs. By then the new
                                // card has grown the content, so the live position would say
                                // "scrolled up"; the remembered state changes only when the
                                // reader scrolls, so one who scrolled up is not pulled down.
                                if (ScrollHelper.GetCachedAtBottom(capturedSv))
                                    capturedSv.ScrollToBottom();
                            }));
                    }
                    // Hide banner immediately (don't wait for scroll event at Background priority).
                    if (banner is not null) banner.Visibility = Visibility.Collapsed;
                }
                else { if (banner is not null) banner.Visibility = Visibility.Visible; }
            }
            else
            {
                // For a tab in the background, scrolling is put off: the flag, keyed by tab id and
                // scroll viewer name, marks that the pane should go to the bottom when next shown.
                App.State.PendingScrollToBottom[uid + ":" + scrollViewerName] = true;
                if (banner is not null) banner.Visibility = Visibility.Collapsed;
            }
        }
        else if (rtb != null && rtb.Visibility == Visibility.Visible)
        {
            // Fallback: BlockUIContainer in RTB document.
            var sv2     = ScrollHelper.FindScrollViewer(rtb);
            // The position is read before the block is added. A pane with no viewer or nothing to
            // scroll counts as at the bottom, as does one IsAtBottom accepts with a tolerance of
            // 4.
            bool rAutoScroll = sv2 == null || sv2.ScrollableHeight <= 0 || ScrollHelper.IsAtBottom(sv2, 4);
            rtb.Document.Blocks.Add(new BlockUIContainer(card));
            if (isSelected)
            {
                // ScrollToEnd runs at once here, unlike the deferred list-box scroll.
                if (rAutoScroll) { rtb.ScrollToEnd(); if (banner is not null) banner.Visibility = Visibility.Collapsed; }
                else { if (banner is not null) banner.Visibility = Visibility.Visible; }
            }
            else
            {
                // This flag is keyed by the RichTextBox name, not the scroll viewer name used on
                // the list-box paths.
                App.State.PendingScrollToBottom[uid + ":" + rtbFallbackName] = true;
                if (banner is not null) banner.Visibility = Visibility.Collapsed;
            }
        }
        else if (lb != null)
        {
            // Toggle off for this pane — force on.
            lb.Visibility = Visibility.Visible;
            var observable = lb.ItemsSource as System.Collections.ObjectModel.ObservableCollection<object>;
            if (observable != null) observable.Add(card);
            else lb.Items.Add(card);
            // Even on the selected tab, a newly revealed pane is only flagged for scrolling, and
            // its banner is left as it was.
            App.State.PendingScrollToBottom[uid + ":" + scrollViewerName] = true;
        }
        // If neither visible (indeterminate state) — do nothing.
    }


    // Adds item to an ObservableCollection (virtualizing path) and applies the same scroll decisions as AddToModernListBox.
    static void AppendToVirtualizedList(string uid, System.Collections.ObjectModel.ObservableCollection<object> items, object item, string scrollViewerName, string bannerName)
    {
        // During load: add without scroll logic — RestoreTabState handles final scroll.
        if (App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld)
        {
            // The card is added without banner, selection or pending-scroll handling.
            items.Add(item);
            return;
        }

        var uc       = TabManager?.GetUserControl(uid);
        var sv       = uc is not null ? ScrollHelper.GetPaneScrollViewer(uc, scrollViewerName) : null;
        var banner   = uc?.FindName(bannerName) as System.Windows.FrameworkElement;
        bool isSelected = IsTabSelected(uid);

        // Unlike AddToModernListBox, a missing scroll viewer counts as not at the bottom here.
        bool wasAtBottom = sv != null && ScrollHelper.GetCachedAtBottom(sv);
        items.Add(item);

        // Without a scroll viewer the item stays added, but the banner and the pending-scroll flag
        // are left untouched, even for a background tab.
        if (sv == null) return;

        if (isSelected)
        {
            if (wasAtBottom)
            {
                var capturedSv = sv;
                sv.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new System.Action(() => { if (ScrollHelper.GetCachedAtBottom(capturedSv)) capturedSv.ScrollToBottom(); }));
                if (banner is not null) banner.Visibility = System.Windows.Visibility.Collapsed;
            }
            else { if (banner is not null) banner.Visibility = System.Windows.Visibility.Visible; }
        }
        else
        {
            // A background tab is flagged under its scroll viewer name and its banner is hidden,
            // as in AddToModernListBox.
            App.State.PendingScrollToBottom[uid + ":" + scrollViewerName] = true;
            if (banner is not null) banner.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    // Returns true when TabManager isn't wired (unit tests).
    static bool IsTabSelected(string uid)
    {
        // With no TabManager, every tab counts as selected, so all the selected-tab scroll paths
        // run.
        var tm = TabManager;
        if (tm == null) return true;
        return tm.SelectedUid == uid;
    }

    static void AddToLegacyRtb(string uid, Paragraph paragraph, string rtbName)
    {
        var uc = TabManager?.GetUserControl(uid);
        if (uc is null) return;
        // A tab without that named RichTextBox silently drops the paragraph.
        if (uc.FindName(rtbName) is not RichTextBox rtb) return;

        var sv = ScrollHelper.FindScrollViewer(rtb);
        // The at-bottom check runs before the paragraph is added, because the new text would push
        // the position away from the bottom.
        bool autoScroll = sv == null || ScrollHelper.IsAtBottom(sv, 4);

        bool isTabLoadingLegacy = App.State.TabLoadingState.TryGetValue(uid, out var ld) && ld;

        // Add without triggering a scroll event yet — we'll check first
        rtb.Document.Blocks.Add(paragraph);

        if (IsTabSelected(uid))
        {
            // While loading, the selected tab always scrolls to the end, even if the reader had
            // scrolled up. The modern path leaves scrolling to RestoreTabState instead.
            if (isTabLoadingLegacy || autoScroll)
                rtb.ScrollToEnd();
        }
        else
        {
            // A background tab is only flagged, with no banner handling, because this legacy path
            // has no banner.
            App.State.PendingScrollToBottom[uid + ":" + rtbName] = true;
        }
    }
}
