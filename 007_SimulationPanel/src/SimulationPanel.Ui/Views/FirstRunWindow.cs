/*
 * Shows the first-run dialog that asks for the instruments folder and whether to unpack shipped
 * samples and premium packs. The constructor probes the samples root to label, enable and pre-tick
 * each checkbox, fills in the default folder, and builds the layout. Editing or browsing for the
 * folder updates the text box, and each change re-runs the cloud-folder warning. Continue hands
 * the trimmed folder and both checkbox states to FirstRun.Complete. Only a call that returns
 * without throwing sets Completed and closes the window, so a caller can tell a finished setup
 * from a dismissed dialog.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Samples;

namespace SimulationPanel.Desktop.Views
{
    /// <summary>The one choice the application asks for: where instruments and panels should
    /// live. Shown once, on the first run.</summary>
    public sealed class FirstRunWindow : Window
    {
        readonly TextBox _folder;
        readonly TextBlock _warn, _error;
        readonly CheckBox _samples, _premium;

        /// <summary>
        /// Stays false if the window is closed any way other than a successful Continue.
        /// </summary>
        public bool Completed { get; private set; }
        public bool InstallSamples => _samples.IsChecked == true;
        public bool InstallPremium => _premium.IsChecked == true;
        /// <summary>
        /// Gives the trimmed text, or an empty string when the box holds null, so every caller
        /// checks Length instead of null.
        /// </summary>
        public string Folder => _folder.Text?.Trim() ?? "";

        /// <summary>
        /// The parameterless form uses the real shipped samples location; the other overload lets
        /// that root be supplied directly.
        /// </summary>
        public FirstRunWindow() : this(PanelsView.ShippedSamplesRoot()) { }

        /// <summary>Test seam: the samples root decides which boxes are filled in and offered.</summary>
        public FirstRunWindow(string? samplesRoot)
        {
            _folder = new TextBox { MinWidth = 420 };
            _warn = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Orange, IsVisible = false };
            _samples = new CheckBox { Content = "Sample instruments and the Generic 6 pack panel", IsChecked = true, Name = "SamplesBox" };
            _premium = new CheckBox { Content = "Premium instruments (packaged and protected, try before buying)", IsChecked = true, Name = "PremiumBox" };
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.IndianRed, IsVisible = false };
            // A null root leaves samplesDir null, so hasSamples is false without touching the file
            // system.
            var samplesDir = samplesRoot == null ? null : System.IO.Path.Combine(samplesRoot, "instruments");
            bool hasSamples = samplesDir != null && System.IO.Directory.Exists(samplesDir);
            string? premiumZip = PremiumPacks.Shipped(samplesRoot);
            // The samples label shows the whole samples root minus the premium zip, since that zip
            // is offered separately by the second box; when there are no samples the size is left
            // at 0.
            long premiumBytes = hasSamples ? PremiumPacks.SizeBytes(samplesRoot) - PremiumPacks.SizeBytes(premiumZip) : 0;
            _samples.Content = $"{_samples.Content}{(hasSamples ? $"  ({PremiumPacks.SizeText(premiumBytes)})" : "  (not installed by setup)")}";
            _samples.IsEnabled = hasSamples;
            // This overrides the IsChecked = true set above, so a box is ticked only when its
            // content exists.
            _samples.IsChecked = hasSamples;
            _premium.Content = $"{_premium.Content}{(premiumZip != null ? $"  ({PremiumPacks.SizeText(PremiumPacks.SizeBytes(premiumZip))})" : "  (not installed by setup)")}";
            _premium.IsEnabled = premiumZip != null;
            _premium.IsChecked = premiumZip != null;
            // True when either the samples folder or the premium zip is missing; it decides
            // whether the SkippedHint text further down is shown.
            bool nothingToUnpack = !hasSamples || premiumZip == null;

            Title = "Welcome to Simulation Instruments Studio";
            Width = 600;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The default folder is set before TextChanged is subscribed, so this assignment does
            // not raise a warning check; the UpdateWarning call at the end of the constructor
            // covers it.
            _folder.Text = UserFolders.DefaultInstrumentsFolder();
            _folder.TextChanged += (_, _) => UpdateWarning();
            var browse = new Button { Content = "Change…" };
            browse.Click += async (_, _) =>
            {
                var f = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = "Folder for instruments",
                    AllowMultiple = false
                });
                if (f.Count > 0)
                {
                    // Picked folders without a local file-system path give null and are ignored,
                    // leaving the current text as it was.
                    var p = f[0].TryGetLocalPath();
                    if (p != null) _folder.Text = p;
                }
            };
            var ok = new Button { Content = "Continue", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) =>
            {
                // An empty or whitespace-only folder is refused here before FirstRun.Complete is
                // called.
                if (Folder.Length == 0) { ShowError("Choose a folder first."); return; }
                try
                {
                    FirstRun.Complete(Folder, InstallSamples, InstallPremium);
                    // Set only after Complete returns, so an exception leaves Completed false and
                    // the window open.
                    Completed = true;
                    Close();
                }
                catch (Exception ex)
                {
                    // The error is shown inline and the window stays open, so the user can pick
                    // another folder and press Continue again.
                    ShowError($"The folder could not be used: {ex.Message}");
                }
            };
            var row = new DockPanel { LastChildFill = true };
            // The browse button is docked right and added first, so with LastChildFill the folder
            // box, added last, takes the remaining width.
            DockPanel.SetDock(browse, Avalonia.Controls.Dock.Right);
            browse.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            row.Children.Add(browse);
            row.Children.Add(_folder);
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 10,
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = "Folder for instruments",
                        FontWeight = FontWeight.SemiBold
                    },
                    new SelectableTextBlock
                    {
                        Text = "Instruments created, unpacked or installed are kept here. Panels go in a Panels folder beside it.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    row,
                    _warn,
                    _samples,
                    _premium,
                    new SelectableTextBlock
                    {
                        Text = "Samples are ordinary files that can be opened and changed. Premium instruments are packaged and protected: until a purchase is added they show a watermarked preview with Buy. Nothing already in the folder is overwritten.",
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.75
                    },
                    new SelectableTextBlock
                    {
                        Name = "SkippedHint",
                        Text = ShippedSamples.SkippedHint(UserFolders.Current,
                            ShippedSamples.IsAppImage()),
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.75,
                        IsVisible = nothingToUnpack
                    },
                    _error,
                    ok
                }
            };
            // Runs the check once for the default folder, because setting its text happened before
            // the change handler was attached.
            UpdateWarning();
        }

        /// <summary>
        /// The message is never hidden again; it stays until a later error replaces it or the
        /// window closes.
        /// </summary>
        void ShowError(string s)
        {
            _error.Text = s;
            _error.IsVisible = true;
        }

        void UpdateWarning()
        {
            // CloudWarning gives null when there is nothing to warn about; an empty folder skips
            // the check entirely.
            var w = Folder.Length == 0 ? null : FirstRun.CloudWarning(Folder);
            _warn.Text = w ?? "";
            _warn.IsVisible = w != null;
        }
    }
}
