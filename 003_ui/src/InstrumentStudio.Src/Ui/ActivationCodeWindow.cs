/*
 * Shows a modal dialog that takes an activation code and hands it, with the pack's path, to the
 * license service client to activate a sealed pack. Whether the file is sealed is checked before
 * any controls are built. When the file is not sealed, or its header cannot be read, the Activate
 * button starts disabled and a warning is shown. A local Activate function serves both the button
 * click and the Enter key. It sets done only after a successful call, and Show returns done once
 * the window closes.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace InstrumentStudio.Ui;
/// <summary>Asks for the activation code (VELTEVIK-XXXX-XXXX-XXXX) from a purchase email and uses it
/// to activate a sealed pack on this computer.</summary>
public static class ActivationCodeWindow
{
    public static async Task<bool> Show(Window owner, string sisxPath)
    {
        var fileName = Path.GetFileName(sisxPath);
        string? packageId = null;
        // Any exception while checking or reading the header leaves packageId null, so an
        // unreadable file is handled the same as an unsealed one.
        try
        {
            if (InstrumentStudio.Core.Sealing.SealedPackage.IsSealed(sisxPath))
            {
                packageId = InstrumentStudio.Core.Sealing.SealedPackage.Read(sisxPath).Header.packageId;
            }
        }
        catch { packageId = null; }

        var codeBox = new TextBox { Watermark = "VELTEVIK-XXXX-XXXX-XXXX", Name = "ActivationCodeBox" };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var activate = new Button { Content = "Activate", Classes = { "accent" }, Name = "ActivateCodeConfirm" };
        var cancel = new Button { Content = "Cancel" };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(activate);
        actions.Children.Add(cancel);

        var body = new StackPanel { Margin = new Thickness(16), Spacing = 6 };
        body.Children.Add(new TextBlock
        {
            Text = "Type the activation code from your purchase email. It looks like VELTEVIK-XXXX-XXXX-XXXX.\n" +
                   "This unlocks " + fileName + " on this computer in Simulation Instruments Studio.",
            TextWrapping = TextWrapping.Wrap
        });
        // packageId doubles as the sealed flag: only a non-null id leaves Activate enabled.
        if (packageId != null)
        {
            body.Children.Add(new TextBlock { Text = "Package id: " + packageId, FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            // Not a sealed pack, so a code has nothing to unlock.
            message.Text = "This file is not a packaged and protected instrument, so a code cannot unlock it.";
            message.Foreground = Brushes.OrangeRed;
            activate.IsEnabled = false;
        }
        body.Children.Add(codeBox);
        body.Children.Add(message);
        body.Children.Add(actions);

        var box = new Window { Title = "Activate with code", Width = 480, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = body };
        var done = false;
        var busy = false;
        activate.Click += async (_, _) => await Activate();
        cancel.Click += (_, _) => box.Close();
        codeBox.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; await Activate(); } };
        // When the owner is hidden, the window opens non-modally and this await is skipped, so the
        // method returns whatever done holds at that moment.
        if (owner.IsVisible) await box.ShowDialog(owner);
        else box.Show();
        return done;

        async Task Activate()
        {
            // Blocks re-entry from Enter presses during a request, and also blocks Enter when the
            // pack is not sealed, since that path left the button disabled.
            if (busy || !activate.IsEnabled) return;
            // A null box text counts as empty, and surrounding spaces are dropped before the code
            // is sent.
            var code = ((codeBox.Text ?? "")).Trim();
            if (code.Length == 0)
            {
                message.Foreground = Brushes.OrangeRed;
                message.Text = "Enter the activation code from your purchase (VELTEVIK-XXXX-XXXX-XXXX).";
                return;
            }
            // Inputs stay locked while the request runs, so the code cannot be edited or sent
            // twice.
            busy = true;
            activate.IsEnabled = false;
            codeBox.IsEnabled = false;
            // A null foreground drops the earlier warning colour so the text uses the inherited
            // brush.
            message.Foreground = null;
            message.Text = "Contacting the store…";

            try
            {
                await InstrumentStudio.Core.Sealing.LicenseServiceClient.ActivateAsync(sisxPath, code, InstrumentStudio.Core.Sealing.LicenseRemoval.BaseUrl(), (HttpMessageHandler?)null, null, null, null);
                done = true;
                box.Close();
            }
            catch (Exception ex)
            {
                message.Foreground = Brushes.OrangeRed;
                // On failure the exception message is shown, or a fixed sentence if it is blank,
                // and the controls are unlocked so the user can retry.
                message.Text = string.IsNullOrWhiteSpace(ex.Message) ? "The store could not activate this pack." : ex.Message;
                activate.IsEnabled = true;
                codeBox.IsEnabled = true;
                busy = false;
            }
        }
    }
}
