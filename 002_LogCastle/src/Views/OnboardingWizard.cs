/*
 * Runs a first-launch walkthrough over the host window. ShowIfNeeded checks the saved WizardSeen
 * flag, wires the Next, Back and Skip buttons it finds by name, and fades the overlay in at step
 * 0. Every step change goes through UpdateStep, which pushes the index into the transitioner,
 * rewrites the step label, title and button states, rebuilds the progress dots and moves the
 * spotlight border over the element named in SpotTargets. Each element is looked up by name on
 * every call, and a missing one is skipped rather than failing. Dismiss sets and saves WizardSeen
 * before fading out, which makes later ShowIfNeeded and RecalculateSpotlight calls do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using LogCastle.Services;
using WmBrushes = System.Windows.Media.Brushes;

namespace LogCastle.Views;

/// <summary>
/// A spotlight-style onboarding wizard shown once on first launch.
/// Each step highlights a UI element with a spotlight rectangle.
/// </summary>
public sealed class OnboardingWizard
{
    private readonly Window _window;
    private readonly SettingsService _settings;
    /// <summary>
    /// Shared index into SpotTargets and StepTitles; the Next and Back handlers keep it between 0
    /// and TotalSteps - 1.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Both step arrays are indexed directly by the step, so each must hold exactly TotalSteps
    /// entries (8).
    /// </summary>
    private const int TotalSteps = 8;

    public OnboardingWizard(Window window, SettingsService settings)
    {
        _window = window;
        _settings = settings;
    }

    // ── Show / hide ──

    public void ShowIfNeeded()
    {
        // Returning here also leaves the buttons unwired, so the wizard stays inert for the rest
        // of the session.
        if (_settings.Config.WizardSeen) return;

        var overlay = _window.FindName("WizardOverlay") as Grid;
        // Without the overlay nothing is wired or shown.
        if (overlay == null) return;

        // Wire up button handlers
        if (_window.FindName("WizardNextBtn") is Button nextBtn)
            nextBtn.Click += OnNextClick;
        if (_window.FindName("WizardBackBtn") is Button backBtn)
            backBtn.Click += OnBackClick;
        // Skip dismisses from any step, the same way Next does on the last step.
        if (_window.FindName("WizardSkipBtn") is Button skipBtn)
            skipBtn.Click += (_, _) => Dismiss();

        // Opacity is zeroed before the overlay becomes visible so it cannot flash at full strength
        // before the fade starts.
        overlay.Opacity = 0;
        overlay.Visibility = Visibility.Visible;
        // The first step's content is filled in before the fade so the overlay never fades in
        // empty.
        UpdateStep(0);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320));
        overlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    // ── Button handlers ──

    private void OnNextClick(object s, RoutedEventArgs e)
    {
        // Example: at step 6 Next moves to step 7, whose button reads "GET STARTED"; pressing it
        // again at step 7 dismisses.
        if (_currentStep < TotalSteps - 1)
        {
            _currentStep++;
            UpdateStep(_currentStep);
        }
        else
        {
            Dismiss();
        }
    }

    private void OnBackClick(object s, RoutedEventArgs e)
    {
        // At step 0 this does nothing; UpdateStep also collapses the Back button there.
        if (_currentStep > 0)
        {
            _currentStep--;
            UpdateStep(_currentStep);
        }
    }

    // ── Step content ──

    private static readonly string[] SpotTargets =
    {
        "",                           // Step 0: Welcome
        "LeftDrawer_Open_TglBtn",      // Step 1: Settings drawer
        "addTabButton" ,              // Step 2: Add tab
        "btnForeground",               // Step 3: Focus PalaceChat
        "popEmotes",                   // Step 4: Emoticons
        "GifPopupBox",                 // Step 5: GIFs
        "popupAbout",                  // Step 6: About popup
        "",                            // Step 7: Done
    };

    /// <summary>
    /// Entry i is the heading shown for step i.
    /// </summary>
    private static readonly string[] StepTitles =
    {
        "Welcome to LogCastle",
        "Settings",
        "Add a Server Tab",
        "Focus PalaceChat",
        "Emoticons",
        "GIFs",
        "About & Updates",
        "You're all set!"
    };

    private void UpdateStep(int step)
    {
        // Keeps the field in step when ShowIfNeeded calls this directly with 0.
        _currentStep = step;

        // Switch content step using MaterialDesign Transition.SelectedIndex
        var transitioner = _window.FindName("WizardTransitioner");
        SetTransitionerIndex(transitioner, step);

        var stepLabel = _window.FindName("WizardStepLabel") as TextBlock;
        // Steps are zero-based, so step 0 shows "Step 1 of 8".
        if (stepLabel != null) stepLabel.Text = $"Step {step + 1} of {TotalSteps}";

        var titleLabel = _window.FindName("WizardTitle") as TextBlock;
        if (titleLabel != null) titleLabel.Text = StepTitles[step];

        var backBtn = _window.FindName("WizardBackBtn") as Button;
        if (backBtn != null) backBtn.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;

        var nextBtn = _window.FindName("WizardNextBtn") as Button;
        if (nextBtn != null) nextBtn.Content = step == TotalSteps - 1 ? "GET STARTED" : "NEXT";

        UpdateDots(step);
        UpdateSpotlight(step);
    }

    private static void SetTransitionerIndex(object t, int i)
    {
        if (t == null) return;
        // The index is set by reflection, so any object with a SelectedIndex property works; a
        // null object or a missing property leaves it unchanged.
        t.GetType().GetProperty("SelectedIndex")?.SetValue(t, i);
    }

    private void UpdateDots(int active)
    {
        var panel = _window.FindName("WizardDotPanel") as StackPanel;
        if (panel == null) return;

        // The dots are rebuilt from scratch on every step instead of being updated in place.
        panel.Children.Clear();
        for (int i = 0; i < TotalSteps; i++)
        {
            // The active dot is stretched to 18 wide against 7 for the others; fills use resource
            // references so they follow theme changes.
            var dot = new System.Windows.Shapes.Rectangle
            {
                Width = i == active ? 18 : 7,
                Height = 7,
                RadiusX = 3.5,
                RadiusY = 3.5,
                Margin = new Thickness(3, 0, 3, 0),
            };
            if (i == active)
            {
                dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "MaterialDesign.Brush.Secondary");
            }
            else
            {
                dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "MaterialDesignBodyLight");
                dot.Opacity = 0.35;
            }
            panel.Children.Add(dot);
        }
    }

    // ── Spotlight ──

    private void UpdateSpotlight(int step)
    {
        var rect = _window.FindName("WizardSpotlight") as Border;
        if (rect == null) return;

        var target = SpotTargets[step];
        // The welcome and done steps have empty targets, so they show no spotlight.
        if (string.IsNullOrEmpty(target))
        {
            rect.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            if (_window.FindName(target) is not FrameworkElement el)
            {
                rect.Visibility = Visibility.Collapsed;
                return;
            }

            // Gets the target's top-left corner in window coordinates; this throws when the
            // element is not a visual descendant of the window, and the catch below turns that
            // into a hidden spotlight.
            var pos = el.TransformToAncestor(_window).Transform(new Point(0, 0));
            rect.Visibility = Visibility.Visible;
            // Pads the box by 5 on each side. Example: an element at (100, 40) sized 30×20 gives a
            // margin of (95, 35) and a 40×30 spotlight.
            rect.Margin = new Thickness(pos.X - 5, pos.Y - 5, 0, 0);
            rect.Width = el.ActualWidth + 10;
            rect.Height = el.ActualHeight + 10;
        }
        catch
        {
            rect.Visibility = Visibility.Collapsed;
        }
    }

    // ── Dismiss ──

    private void Dismiss()
    {
        // The flag is saved before anything else, so dismissal persists even if the overlay cannot
        // be found.
        _settings.Config.WizardSeen = true;
        _settings.Save();

        if (_window.FindName("WizardOverlay") is not Grid overlay) return;

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
        // The overlay is collapsed only once the fade ends, so it stops covering the window after
        // the animation rather than vanishing abruptly.
        fadeOut.Completed += (_, _) => _window.Dispatcher.Invoke(() => overlay.Visibility = Visibility.Collapsed);
        overlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    /// <summary>Repositions the spotlight for the current step while the wizard has not been dismissed.</summary>
    public void RecalculateSpotlight()
    {
        // After dismissal the spotlight is left alone.
        if (!_settings.Config.WizardSeen)
            UpdateSpotlight(_currentStep);
    }
}
