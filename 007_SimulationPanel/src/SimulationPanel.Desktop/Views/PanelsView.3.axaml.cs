/*
 * Builds the screen-capture UI inside PanelsView: a right-click menu and drag source for each
 * capture row, and a three-step wizard (name, pick a window, crop) shown in a dialog. The ey class
 * handles pointer events on one row for one layer. The ff class holds the state that the wizard
 * steps share: the current step, the crop mode and band, the frame size, the timers and the pick
 * cancellation source. ShowStep chooses a step from step, and each step calls ResetTips, clears
 * body and builds it again. Closing the dialog stops the timers, cancels any pick and removes the
 * layer from PopoutCaptureHub unless kept is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private sealed partial class ey
    {
        /// <summary>
        /// Only a right-button press opens the menu, and a new ContextMenu is built on each press.
        /// Parked layers get no "Send to back" item. The two click handlers are created once in aou
        /// and aov and then reused, so every menu attaches the same delegate instances. The press
        /// is marked handled so it does not route any further.
        /// </summary>
        internal void OnRowPointerPressed(object sender, PointerPressedEventArgs e)
        {
            PointerPointProperties properties = e.GetCurrentPoint(row).Properties;
            if (!properties.IsRightButtonPressed)
            {
                return;
            }
            ContextMenu menu = new ContextMenu();
            if (!layer.Parked)
            {
                MenuItem sendToBack = new MenuItem { Header = "Send to back" };
                if (aou == null)
                {
                    aou = new EventHandler<RoutedEventArgs>(OnSendToBack);
                }
                sendToBack.Click += aou;
                menu.Items.Add(sendToBack);
            }
            MenuItem remove = new MenuItem { Header = "Remove from Screen captures" };
            if (aov == null)
            {
                aov = new EventHandler<RoutedEventArgs>(OnRemoveClick);
            }
            remove.Click += aov;
            menu.Items.Add(remove);
            menu.Open(row);
            e.Handled = true;
        }

        /// <summary>
        /// Restacks only when the awaited aot.AllowPlaceCapture() returns true; otherwise nothing
        /// changes.
        /// </summary>
        internal async void OnSendToBack(object sender, RoutedEventArgs e)
        {
            if (await aot.AllowPlaceCapture())
            {
                aot.RestackCapture(layer.Id, false);
            }
        }

        internal async void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            await aow();
        }

        /// <summary>
        /// A drag starts only from a left-button move that did not begin on a Button, so buttons
        /// inside the row still receive their clicks. The payload is the layer Id under
        /// CaptureDragFormat, offered as a Copy.
        /// </summary>
        internal async void OnRowDrag(object sender, PointerEventArgs e)
        {
            if (e.Source is Button)
            {
                return;
            }
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
            {
                return;
            }
            DataObject data = new DataObject();
            data.Set(CaptureDragFormat, layer.Id);
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        }
    }

    /// <summary>
    /// Wraps an id so a capture can be matched by exact string equality on WindowCaptureLayer.Id.
    /// </summary>
    private sealed class CaptureIdMatch
    {
        public string id;

        internal bool Matches(WindowCaptureLayer capture)
        {
            return capture.Id == id;
        }
    }

    private sealed partial class ff
    {
        /// <summary>
        /// Incremented on every ResetTips; ShowWindowStep stamps the current value onto the tip
        /// poller it starts.
        /// </summary>
        public int tipWatch;
        public DispatcherTimer tipTimer;
        /// <summary>
        /// Cancelled without a null check in OnDialogClosed, PickWindow and OnCancel, so it must be
        /// set before the wizard is shown.
        /// </summary>
        public CancellationTokenSource pickCancel;
        public DispatcherTimer cropPoll;
        /// <summary>
        /// If this is still false when the dialog closes, the layer is removed from
        /// PopoutCaptureHub.
        /// </summary>
        public bool kept;
        public WindowCaptureLayer layer;
        public PanelsView owner;
        public Avalonia.Controls.Window dialog;
        public StackPanel body;
        public Avalonia.Controls.Button back;
        /// <summary>
        /// Compared in ShowCropStep against "whole", "title" and "band" to choose the checked radio
        /// button and the visible preview.
        /// </summary>
        public string mode;
        public int frameW;
        public int frameH;
        public DateTime cropShown;
        public Action<string> showCropStatus;
        public Avalonia.Controls.Button next;
        /// <summary>
        /// 0 shows the name step, 1 the window step, and any other value the crop step.
        /// </summary>
        public int step;
        /// <summary>
        /// UpdateNext reads indexes 0 to 3, so the array needs at least four elements.
        /// </summary>
        public int[] band;
        public int topInset;

        internal void ResetTips()
        {
            // Stopping and dropping the timer means the previous step's tips stop refreshing once
            // a new step is built.
            tipWatch++;
            tipTimer?.Stop();
            tipTimer = null;
        }

        internal void OnDialogClosed(object sender, EventArgs e)
        {
            ResetTips();
            // Cancels any window pick still running, then stops the crop poll, which may be null
            // if the crop step was never shown.
            pickCancel.Cancel();
            cropPoll?.Stop();
            if (!kept)
            {
                PopoutCaptureHub.Remove(layer.Id);
            }
        }

        internal void PickWindow(TextBlock chosen)
        {
            // The old source is cancelled and disposed before it is replaced, so a pick that is
            // still running stops and the new pick gets a fresh token.
            pickCancel.Cancel();
            pickCancel.Dispose();
            pickCancel = new CancellationTokenSource();
            if (PopoutCaptureHub.Supported)
            {
                owner.PickSource(dialog, chosen, pickCancel);
                return;
            }
            chosen.Text = "This computer can't capture windows.";
            chosen.IsVisible = true;
        }

        /// <summary>
        /// This is the first step, so Back is hidden. Every edit is written straight to layer.Name,
        /// and null text is stored as an empty string.
        /// </summary>
        internal void ShowNameStep()
        {
            ResetTips();
            body.Children.Clear();
            back.IsVisible = false;
            body.Children.Add(new TextBlock
            {
                Text = "Name this capture.",
                Foreground = Brushes.White
            });
            TextBox box = new TextBox
            {
                Text = layer.Name,
                Watermark = "RXP_1"
            };
            box.TextChanged += delegate
            {
                layer.Name = box.Text ?? "";
            };
            body.Children.Add(box);
        }

        /// <summary>
        /// The "?" help button and the tip panel show only when PopoutCaptureHub.Supported is true.
        /// The chosen-window line starts with the owner's _wizardSight title and is hidden when
        /// that title is null or empty.
        /// </summary>
        internal void ShowWindowStep()
        {
            fi pick = new fi();
            pick.aqt = this;
            ResetTips();
            body.Children.Clear();
            back.IsVisible = true;
            pick.captureOn = PopoutCaptureHub.Supported;
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(new TextBlock
            {
                Name = "CapturePickPrompt",
                Text = "Click the window's title bar.",
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            Button button = new Button
            {
                Name = "CapturePopoutHelp",
                Content = "?",
                Padding = new Thickness(8.0, 2.0),
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            ToolTip.SetTip(button, "How to pop a cockpit screen out into its own window");
            button.IsVisible = pick.captureOn;
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
            body.Children.Add(grid);
            TextBlock textBlock = new TextBlock
            {
                Text = (owner._wizardSight?.Title ?? ""),
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap
            };
            textBlock.IsVisible = !string.IsNullOrEmpty(owner._wizardSight?.Title);
            pick.chosen = textBlock;
            StackPanel stackPanel = new StackPanel
            {
                Name = "CapturePopoutTip"
            };
            stackPanel.IsVisible = pick.captureOn;
            pick.tipHost = stackPanel;
            pick.help = aey();
            button.Click += new EventHandler<RoutedEventArgs>(pick.aqv);
            pick.painted = null;
            pick.list = new StackPanel
            {
                Spacing = 4.0
            };
            ScrollViewer list = new ScrollViewer
            {
                Content = pick.list,
                MaxHeight = 220.0
            };
            list.IsVisible = true;
            Button click = new Button
            {
                Content = "Click a window's title bar",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            click.Click += new EventHandler<RoutedEventArgs>(pick.aqy);
            // When capture is supported, the tips are chosen once now from the current windows and
            // processes and then refreshed every 2 seconds. The poller records tipWatch so it can
            // be told apart from later ResetTips calls.
            if (pick.captureOn)
            {
                fl tips = new fl();
                tips.ard = pick;
                tips.ard.aqw(PopoutTips.Choose(owner.CaptureWindows(), owner.CaptureProcesses()));
                tips.generation = tipWatch;
                tipTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2.0)
                };
                tipTimer.Tick += tips.arf;
                tipTimer.Start();
            }
            body.Children.Add(pick.tipHost);
            body.Children.Add(pick.help);
            body.Children.Add(pick.chosen);
            body.Children.Add(click);
            body.Children.Add(list);
            pick.aqx();
            // Resizes the dialog to fit the rebuilt content; FitDialog does nothing while the
            // dialog is hidden.
            FitDialog();
        }

        internal void FitDialog()
        {
            if (dialog.IsVisible)
            {
                Responsive.Fit(dialog);
            }
        }

        /// <summary>
        /// The three radio buttons share the group "crop", and their checked state comes from mode.
        /// In "band" mode the 360x200 drawing surface is shown; in the other modes the live preview
        /// and its note are shown instead.
        /// </summary>
        internal void ShowCropStep()
        {
            fo crop = new fo();
            crop.ark = this;
            ResetTips();
            body.Children.Clear();
            back.IsVisible = true;
            body.Children.Add(new TextBlock
            {
                Text = "How much of the window?",
                Foreground = Brushes.White
            });
            crop.whole = new RadioButton
            {
                Content = "Whole window",
                GroupName = "crop",
                IsChecked = mode == "whole",
                Foreground = Brushes.White
            };
            crop.title = new RadioButton
            {
                Content = "Whole window, without the title bar",
                GroupName = "crop",
                IsChecked = mode == "title",
                Foreground = Brushes.White
            };
            crop.rubber = new RadioButton
            {
                Content = "Draw a box",
                GroupName = "crop",
                IsChecked = mode == "band",
                Foreground = Brushes.White
            };
            // The known frame size is used when it is positive. Otherwise the wizard window size
            // is used, never below 1. For example, frameW 0 with a sight width of 0 gives Max(1,
            // 0) = 1, and with no sight the value is also 1.
            crop.srcW = ((frameW > 0) ? frameW : Math.Max(1, owner._wizardSight?.Width ?? 1));
            crop.srcH = ((frameH > 0) ? frameH : Math.Max(1, owner._wizardSight?.Height ?? 1));
            crop.surface = new Canvas
            {
                Width = 360.0,
                Height = 200.0,
                Background = Brushes.Black,
                IsVisible = (mode == "band")
            };
            crop.image = new Image
            {
                Width = 360.0,
                Height = 200.0,
                Stretch = Stretch.Uniform
            };
            crop.live = new Image
            {
                MaxHeight = 220.0,
                Stretch = Stretch.Uniform,
                IsVisible = (mode != "band")
            };
            crop.waiting = new TextBlock
            {
                Text = CropWaitText(),
                Foreground = Brushes.White,
                Margin = new Thickness(8.0),
                TextWrapping = TextWrapping.Wrap
            };
            crop.cropNote = new TextBlock
            {
                Text = CropWaitText(),
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = (mode != "band")
            };
            showCropStatus = new Action<string>(crop.arl);
            crop.frame = null;
            crop.shownFrames = -1L;
            // A gold outline with a translucent fill. It ignores hit tests so pointer events reach
            // the surface underneath.
            crop.box = new Avalonia.Controls.Shapes.Rectangle
            {
                Stroke = Brushes.Gold,
                StrokeThickness = 2.0,
                Fill = new SolidColorBrush(Color.FromArgb(48, byte.MaxValue, 214, 0)),
                IsHitTestVisible = false,
                IsVisible = false
            };
            crop.surface.Children.Add(crop.image);
            crop.surface.Children.Add(crop.box);
            crop.surface.Children.Add(crop.waiting);
            crop.kept = new Image
            {
                MaxHeight = 120.0,
                Stretch = Stretch.Uniform,
                IsVisible = false
            };
            crop.keptNote = new TextBlock
            {
                Text = "This part will be kept.",
                Foreground = Brushes.White,
                IsVisible = false
            };
            crop.start = null;
            crop.lastDrag = default;
            // Any earlier poll is stopped before cropPoll is replaced, so coming back to this step
            // through Back leaves only one 200 ms timer running, and OnDialogClosed stops that
            // one.
            cropPoll?.Stop();
            DispatcherTimer poll = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200.0)
            };
            cropPoll = poll;
            crop.poll = poll;
            crop.poll.Tick += crop.arp;
            crop.poll.Start();
            dialog.Closed += crop.arq;
            crop.surface.PointerPressed += crop.arr;
            crop.surface.PointerMoved += crop.ars;
            crop.surface.PointerReleased += crop.art;
            crop.whole.IsCheckedChanged += crop.arv;
            crop.title.IsCheckedChanged += crop.arw;
            crop.rubber.IsCheckedChanged += crop.arx;
            body.Children.Add(crop.whole);
            body.Children.Add(crop.title);
            body.Children.Add(crop.rubber);
            body.Children.Add(crop.cropNote);
            body.Children.Add(crop.live);
            body.Children.Add(crop.surface);
            // Sets Next from the current mode and band as soon as the crop controls exist.
            UpdateNext();
            body.Children.Add(crop.keptNote);
            body.Children.Add(crop.kept);
        }

        internal string CropWaitText()
        {
            // Passes fixed "empty" and "idle" states, zero counts, the wizard window title and the
            // time elapsed since cropShown.
            return CaptureWait.Text("empty", "idle", "", 0L, 0L, owner._wizardSight?.Title, DateTime.UtcNow - cropShown);
        }

        internal void UpdateNext()
        {
            // Only step 2 can disable Next; on step 0 or 1 the expression is true no matter what
            // mode or band hold.
            next.IsEnabled = step != 2 || CaptureCrop.NextEnabled(mode, band[0], band[1], band[2], band[3]);
        }

        internal void ShowStep()
        {
            // Next is enabled again before each step is built, and the crop step then recomputes
            // it through UpdateNext.
            next.IsEnabled = true;
            if (step == 0)
            {
                ShowNameStep();
            }
            else if (step == 1)
            {
                ShowWindowStep();
            }
            else
            {
                ShowCropStep();
            }
        }

        internal void OnBack(object sender, RoutedEventArgs e)
        {
            // At step 0 this does nothing.
            if (step > 0)
            {
                step--;
                ShowStep();
            }
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            // The pick is cancelled before the dialog closes, so a window pick does not keep
            // running after Cancel.
            pickCancel.Cancel();
            dialog.Close();
        }

        internal bool IsWizardWindow(WindowSight w)
        {
            // Matches on window handle only, and needs owner._wizardSight to be set.
            return w.Handle == owner._wizardSight.Handle;
        }
    }
}
