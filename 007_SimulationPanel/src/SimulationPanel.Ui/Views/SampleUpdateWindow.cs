/*
 * Lists each shipped sample that differs from its installed copy, with a drop-down per item
 * offering Replace (only where allowed), Keep both, or Not now. Each drop-down starts on Not now,
 * and its Tag holds the option list so a selected index can be turned back into a SampleChoice.
 * Apply reads every drop-down into Choices. Not now for all sets every item to NotNow. The Closing
 * handler then fills any item still missing with NotNow, so the caller always finds one entry per
 * change after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.Samples;

namespace SimulationPanel.Desktop.Views
{
    /// <summary>
    /// Asks once what to do with each shipped sample that differs from the installed copy.
    /// Replacing is always the user's choice and is backed up first; the default for every
    /// sample is leaving it alone.
    /// </summary>
    public sealed class SampleUpdateWindow : Window
    {
        /// <summary>The chosen action per item. Filled in when the user applies, otherwise all
        /// items stay NotNow.</summary>
        public Dictionary<SampleChange, SampleChoice> Choices { get; } = new();

        /// <summary>
        /// Produces the drop-down text for a choice; any value other than Replace or KeepBoth is
        /// shown as "Not now".
        /// </summary>
        public static string Label(SampleChoice c) => c switch
        {
            SampleChoice.Replace => "Replace (old copy backed up)",
            SampleChoice.KeepBoth => "Keep both",
            _ => "Not now"
        };

        /// <summary>
        /// Pairs each change with its drop-down, in the order given, so the buttons can read the
        /// choices back.
        /// </summary>
        readonly List<(SampleChange Change, ComboBox Box)> _rows = new();

        public SampleUpdateWindow(IReadOnlyList<SampleChange> changes, string backupRoot)
        {
            Title = "Samples differ";
            Width = 720;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var rows = new StackPanel { Spacing = 12 };
            foreach (var c in changes)
            {
                // Options are built in a fixed order with NotNow last; for example, when
                // CanReplace is false the list is [KeepBoth, NotNow] and SelectedIndex 1 starts on
                // NotNow.
                var options = new List<SampleChoice>();
                if (c.CanReplace) options.Add(SampleChoice.Replace);
                options.Add(SampleChoice.KeepBoth);
                options.Add(SampleChoice.NotNow);
                var box = new ComboBox
                {
                    ItemsSource = options.Select(Label).ToList(),
                    SelectedIndex = options.Count - 1,
                    MinWidth = 230
                };
                // The per-row option list is kept on the box because the items shown are only
                // label strings, and the Apply handler needs the matching SampleChoice.
                box.Tag = options;
                var what = c.Item.Kind == SampleKind.Panel ? "Panel" : "Instrument";
                // An empty installed version drops that part of the heading, leaving only the
                // shipped version.
                var installed = c.InstalledVersion.Length > 0 ? $"installed version {c.InstalledVersion}, " : "";
                var heading = $"{what}: {c.Item.Name} ({installed}shipped version {c.Item.Version})";
                var keepBoth = $"Keep both adds \"{c.KeepBothName}\" with a new uuid. Nothing existing is changed.";
                var text = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new SelectableTextBlock { Text = heading, FontWeight = FontWeight.SemiBold },
                        new SelectableTextBlock { Text = c.Reason, TextWrapping = TextWrapping.Wrap },
                        new SelectableTextBlock { Text = c.InstalledPath, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 },
                        new SelectableTextBlock { Text = keepBoth, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 }
                    }
                };
                // The text takes the flexible star column and the drop-down sits at its natural
                // width in the Auto column on the right.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetColumn(box, 1);
                box.VerticalAlignment = VerticalAlignment.Top;
                box.Margin = new Avalonia.Thickness(12, 0, 0, 0);
                row.Children.Add(text);
                row.Children.Add(box);
                rows.Children.Add(row);
                _rows.Add((c, box));
            }

            var replaceAll = new Button { Content = "Apply", IsDefault = true };
            replaceAll.Click += (_, _) =>
            {
                // A SelectedIndex of -1 is clamped to 0, picking the first option in that row's
                // list; the indexer overwrites any earlier entry for the same change.
                foreach (var r in _rows) Choices[r.Change] = ((List<SampleChoice>)r.Box.Tag!)[Math.Max(0, r.Box.SelectedIndex)];
                Close();
            };
            var notNow = new Button { Content = "Not now for all" };
            notNow.Click += (_, _) =>
            {
                foreach (var r in _rows) Choices[r.Change] = SampleChoice.NotNow;
                Close();
            };
            // Closing the window any other way leaves unanswered items at Not now.
            Closing += (_, _) =>
            {
                // Closing also fires after Apply or Not now for all call Close; TryAdd leaves the
                // choices those handlers already stored untouched and only adds NotNow where an
                // item has no entry.
                foreach (var r in _rows) Choices.TryAdd(r.Change, SampleChoice.NotNow);
            };

            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = "Some shipped samples differ from the installed copies. A different file is not by itself a newer version. Nothing is replaced unless Replace is chosen. Each choice starts on Not now.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new SelectableTextBlock
                    {
                        Text = $"Replace copies the installed original to {backupRoot} first. Not now leaves it in place and asks again only when the shipped files change.",
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.75
                    },
                    new ScrollViewer { Content = rows, MaxHeight = 480 },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { notNow, replaceAll }
                    }
                }
            };
        }
    }
}
