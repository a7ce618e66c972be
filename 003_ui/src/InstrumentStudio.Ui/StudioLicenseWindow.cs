/*
 * Builds two modal Avalonia dialogs around the studio tier that StudioLicense reports. Show
 * displays the current tier, the plan lines, an email-then-code sign-in flow, store links and an
 * unsubscribe button. After every action it re-reads StudioLicense to reset labels and visibility,
 * and it returns whether the tier rose while it was open. Gate returns at once when the tier
 * already meets the requirement; otherwise it can open Show over itself and closes with success
 * once the tier is high enough. The static _inGate flag is set only around that nested Show call,
 * so Activated can report whether an upgrade came from a gate.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using SkiaSharp;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace InstrumentStudio.Ui;

/// <summary>Owner-unlock code by email (same pattern as the data subscription).</summary>
public static class StudioLicenseWindow
{
    /// <summary>Raised when the tier on this computer went up; the flag tells whether it happened from a gate.</summary>
    public static event Action<bool>? Activated;

    /// <summary>
    /// Shared by every call; true only while Gate is awaiting its nested Show, and read when Show
    /// raises Activated.
    /// </summary>
    private static bool _inGate;

    /// <summary>
    /// Parses a hex colour string and returns a new brush on each call.
    /// </summary>
    private static IBrush B(string c) => new SolidColorBrush(Color.Parse(c));

    public static async Task<bool> Show(Window owner, string? reason = null)
    {
        // Tier snapshot taken before the dialog opens; it is compared with the tier after closing
        // to decide the return value and whether to raise Activated.
        var before = StudioLicense.Current();
        var dlg = new Window { Title = "Studio tier on this computer", SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#1B1E24") };
        // Hidden when no reason is passed, so a standalone open shows no warning line.
        var reasonText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#E0C27A"), Text = reason ?? "", IsVisible = !string.IsNullOrEmpty(reason) };
        var tier = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Foreground = B("#F0F0F0") };
        var desc = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#D0D3D8") };
        var plans = new StackPanel { Margin = new Avalonia.Thickness(0, 14, 0, 14), Spacing = 6 };
        foreach (var line in StudioLicense.TierLines)
            plans.Children.Add(new TextBlock { Text = line, FontSize = 14, TextWrapping = TextWrapping.NoWrap, Foreground = B("#C5CAD1") });

        var result = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#C9A227") };
        var signIn = new StackPanel { Spacing = 8 };
        var intro = new TextBlock
        {
            Text = "Same steps as a data subscription: enter the account email for Builder or Publisher, press Email me a code, then type the 8-digit sign-in code we send.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = B("#A8ADB5")
        };
        var email = new TextBox { Watermark = "Account email" };
        var code = new TextBox { Watermark = "8-digit sign-in code from the email", IsVisible = false };
        var send = new Button { Content = "Email me a code" };
        var activate = new Button { Content = "Activate on this computer", IsVisible = false };
        var haveCode = new Button { Content = "I already have the code" };
        var buyCreator = new Button { Content = "Start 7-day Builder trial" };
        var buyPublisher = new Button { Content = "Get Publisher…" };
        var free = new Button { Content = "Unsubscribe on this computer" };
        var close = new Button { Content = "Close" };

        signIn.Children.Add(intro);
        signIn.Children.Add(email);
        signIn.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { send, haveCode } });
        signIn.Children.Add(code);
        signIn.Children.Add(activate);

        // Recomputes all tier-dependent text and visibility from StudioLicense. It runs once
        // before display and after every Work call, so the dialog follows activation and
        // unsubscribe. Example: at Builder with a saved record, the email is appended, sign-in and
        // the Publisher button stay visible, and the trial button hides.
        void Refresh()
        {
            var t = StudioLicense.Current();
            var saved = StudioLicense.Load();
            // The email is appended only when a saved record exists and the tier is at least
            // Builder.
            tier.Text = "This computer: " + StudioLicense.TierName(t) + ((saved != null && t >= StudioTier.Builder) ? " (" + saved.Email + ")" : "");
            desc.Text = StudioLicense.Describe(t);
            signIn.IsVisible = t < StudioTier.Publisher;
            free.IsVisible = saved != null;
            buyCreator.IsVisible = t < StudioTier.Builder;
            buyPublisher.IsVisible = t < StudioTier.Publisher;
        }

        // Runs an async action with its button disabled and puts the returned string, or the
        // exception message, into the result text. Because the catch handles failures, the button
        // is always re-enabled and Refresh always runs afterwards.
        async Task Work(Button b, Func<Task<string>> work)
        {
            b.IsEnabled = false;
            result.Text = "Working…";
            try { result.Text = await work(); }
            catch (Exception e) { result.Text = e.Message; }
            b.IsEnabled = true;
            Refresh();
        }

        void ShowCodeField()
        {
            code.IsVisible = true;
            activate.IsVisible = true;
        }

        send.Click += async (_, _) =>
        {
            await Work(send, () => StudioLicense.RequestCodeAsync(email.Text ?? ""));
            // Reveals the code field once Work finishes, whether the request succeeded or its
            // error was shown.
            ShowCodeField();
        };
        haveCode.Click += (_, _) => ShowCodeField();
        activate.Click += async (_, _) =>
        {
            await Work(activate, async () =>
            {
                var saved = await StudioLicense.ActivateAsync(email.Text ?? "", code.Text ?? "");
                // The message takes the tier and email from the record that activation returned,
                // not from the text box.
                return $"Done. This computer is now {StudioLicense.TierName(StudioLicense.ParseTier(saved.Tier))} for {saved.Email}.";
            });
        };
        buyCreator.Click += (_, _) => StoreLinks.Open(StudioLicense.CreatorTrialUrl);
        buyPublisher.Click += (_, _) => StoreLinks.Open(StudioLicense.PublisherStoreUrl);
        // Work then calls Refresh, which hides this button once no saved record remains.
        free.Click += async (_, _) => await Work(free, async () =>
        {
            await StudioLicense.DeactivateAsync();
            return "Unsubscribed on this computer.";
        });
        close.Click += (_, _) => dlg.Close();
        Refresh();

        // Each plan line is measured without constraints to find the widest one, since the lines
        // use NoWrap and the window must fit them.
        var maxW = 0d;
        foreach (var line in plans.Children.OfType<TextBlock>())
        {
            line.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
            if (line.DesiredSize.Width > maxW) maxW = line.DesiredSize.Width;
        }
        // Uses 860 when the widest line measures under 40, for example with no plan lines.
        // Otherwise it adds 136 of padding and keeps at least 680. Example: a widest line of 600
        // gives Ceiling(736) = 736.
        var panelW = maxW < 40 ? 860 : Math.Max(680, Math.Ceiling(maxW + 40 + 96));
        dlg.Width = panelW;

        var shellPanel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        shellPanel.Children.Add(reasonText);
        shellPanel.Children.Add(tier);
        shellPanel.Children.Add(desc);
        shellPanel.Children.Add(plans);
        shellPanel.Children.Add(signIn);
        shellPanel.Children.Add(result);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        btnRow.Children.Add(buyCreator);
        btnRow.Children.Add(buyPublisher);
        btnRow.Children.Add(free);
        btnRow.Children.Add(close);
        shellPanel.Children.Add(btnRow);

        dlg.Content = shellPanel;
        await dlg.ShowDialog(owner);
        // True only if the tier is higher than when the dialog opened; unsubscribing gives false
        // and raises nothing.
        var raised = StudioLicense.Current() > before;
        if (raised) Activated?.Invoke(_inGate);
        return raised;
    }

    /// <summary>Owner gate for Builder/Publisher. Returns false if still below the needed tier.</summary>
    public static async Task<bool> Gate(Window owner, string title, string text, StudioTier needed, string? continueText = null)
    {
        // Already at or above the needed tier, so no window is shown.
        if (StudioLicense.Current() >= needed) return true;
        var ok = false;
        var dlg = new Window { Title = title, Width = 480, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var buy = new Button { Content = needed == StudioTier.Publisher ? "Activate Publisher…" : "Activate Builder…" };
        var buyOut = new Button { Content = needed == StudioTier.Publisher ? "Get Publisher…" : "Start 7-day Builder trial" };
        // The continue button appears only when continueText is given, and the dismiss label then
        // becomes "Cancel".
        var keep = new Button { Content = continueText ?? "", IsVisible = continueText != null };
        var cancel = new Button { Content = continueText == null ? "Not now" : "Cancel" };

        // Opens Show owned by the gate window, with the gate text as the reason. The finally
        // clears _inGate even if Show throws. The gate closes with success only if the tier now
        // meets the requirement.
        async Task ShowLicence()
        {
            _inGate = true;
            try
            {
                await Show(dlg, text);
            }
            finally { _inGate = false; }
            if (StudioLicense.Current() >= needed)
            {
                ok = true;
                dlg.Close();
            }
        }

        buy.Click += async (_, _) => await ShowLicence();
        buyOut.Click += (_, _) => StoreLinks.Open(needed == StudioTier.Publisher
            ? StudioLicense.PublisherStoreUrl
            : StudioLicense.CreatorTrialUrl);
        // Lets the caller go on below the needed tier while still returning true.
        keep.Click += (_, _) => { ok = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();

        dlg.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16), Spacing = 12,
            Children =
            {
                new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new WrapPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { buy, buyOut, keep, cancel }
                }
            }
        };
        // Reaches the buttons by position, because child 1 of the stack is the WrapPanel, and
        // gives each a left margin to space them.
        foreach (var b in ((dlg.Content as StackPanel)!.Children[1] as WrapPanel)!.Children)
            ((Control)b).Margin = new Avalonia.Thickness(4, 0, 0, 0);

        await dlg.ShowDialog(owner);
        // Stays false when the user picks Not now or Cancel or closes the window.
        return ok;
    }
}
