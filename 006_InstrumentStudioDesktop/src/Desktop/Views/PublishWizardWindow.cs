/*
 * Builds the publish wizard's window in code and redraws it from a PublishWizard model: every edit
 * or navigation changes the model, then Render clears and rebuilds the controls for the model's
 * current step. OnNext runs the model's async check behind a busy flag that blocks Back, Next and
 * Later until it ends, and when the service is unreachable it offers finish-later and try-again
 * instead. The static OfferPendingAsync reads the first pending publish, lets the user relocate a
 * moved pack or forget the entry, and opens a fresh window resumed at the saved stage. Step
 * builders bind text boxes and pickers straight to wizard state or its setters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using InstrumentStudio.Core.Publishing;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Ui;

namespace InstrumentStudio.Desktop.Views;

/// <summary>
/// The publish flow as one window: a heading, how far along you are, and
/// on one page a plain input for that step with the terms explained. The
/// wording, steps and sequence live in WizardText and PublishWizard.
/// </summary>
public sealed partial class PublishWizardWindow : Window
{
	/// <summary>
	/// The model that owns every step's data; each redraw reads from it and the step handlers write
	/// back to it.
	/// </summary>
	private readonly PublishWizard _w;
	private readonly TextBlock _progressText;
	private readonly ProgressBar _progress;
	private readonly StackPanel _crumbs;
	private readonly TextBlock _title;
	private readonly TextBlock _summary;
	private readonly StackPanel _body;
	private readonly Expander _help;
	private readonly TextBlock _status;
	private readonly ProgressBar _busy;
	private readonly Button _back, _next, _later;
	/// <summary>
	/// _working blocks re-entry while NextAsync runs; _offline records that the last failed check
	/// could not reach the service, and Render resets it.
	/// </summary>
	private bool _working, _offline;

	/// <summary>
	/// Chains with no folder and no model, so the constructor creates its own model and loads the
	/// defaults.
	/// </summary>
	public PublishWizardWindow() : this(null, null) { }

	public PublishWizardWindow(string instrumentFolder, PublishWizard model = null)
	{
		_progressText = new TextBlock { FontSize = 12, Opacity = 0.7 };
		_progress = new ProgressBar { Minimum = 0, Height = 6, Margin = new Thickness(0, 4, 0, 0) };
		_crumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
		_title = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 14, 0, 6) };
		_summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
		_body = new StackPanel { Spacing = 8 };
		_help = new Expander { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 12, 0, 0) };
		_status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
		_back = new Button { MinWidth = 90 };
		_next = new Button { MinWidth = 90 };
		_next.Classes.Add("accent");
		_next.IsDefault = true;
		_later = new Button { MinWidth = 90, IsVisible = false };
		_busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4, Margin = new Thickness(0, 6, 0, 0) };

		// A publisher file already at the default place is loaded up front.
		_w = model ?? new PublishWizard(WizardText.Load());
		Title = _w.Text.title + DevTag;
		Width = 680; Height = 620; MinWidth = 560; MinHeight = 520;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// Publisher and instrument are loaded only when this window created the model; a model
		// passed in, as after Resume, keeps its state untouched.
		if (model is null)
		{
			if (File.Exists(SealAndPublish.DefaultLicensePath)) _w.LoadPublisher(SealAndPublish.DefaultLicensePath);
			// An empty or nonexistent folder is skipped silently, leaving the instrument step to
			// ask for one.
			if (!string.IsNullOrEmpty(instrumentFolder) && Directory.Exists(instrumentFolder))
				_w.LoadInstrument(instrumentFolder);
		}

		_back.Content = _w.Text.backLabel;
		// Back and Later ignore clicks while a check is running, then redraw from the changed
		// model.
		_back.Click += (_, _) => { if (_working) return; _w.Back(); Render(); };
		// OnNext keeps its own _working guard, so repeated clicks during a check are dropped
		// there.
		_next.Click += async (_, _) => await OnNext();
		_later.Click += (_, _) => { if (_working) return; _w.FinishLater(); Render(); };
		_help.Header = _w.Text.helpLabel;

		var nav = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0),
		};
		nav.Children.Add(_back);
		nav.Children.Add(_later);
		nav.Children.Add(_next);

		var top = new StackPanel();
		top.Children.Add(_progressText);
		top.Children.Add(_progress);
		top.Children.Add(_crumbs);

		var body = new StackPanel();
		body.Children.Add(_title);
		body.Children.Add(_summary);
		body.Children.Add(_body);
		body.Children.Add(_help);
		body.Children.Add(_busy);
		body.Children.Add(_status);

		// Three rows: the progress header sized to content, the scrolling body taking the
		// remaining height, and the navigation row pinned at the bottom.
		var all = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(24) };
		var scroll = new ScrollViewer { Content = body };
		Grid.SetRow(scroll, 1);
		Grid.SetRow(nav, 2);
		all.Children.Add(top);
		all.Children.Add(scroll);
		all.Children.Add(nav);
		Content = all;
		// The first draw happens here so the window opens on whatever step the model is already
		// at.
		Render();
	}

	/// <summary>
	/// Empty unless TrustRoot.IsDev; then every title built with it names the default service URL.
	/// </summary>
	public static string DevTag =>
		TrustRoot.IsDev ? $"  [DEV: test root, {SealAndPublish.DefaultServiceUrl}]" : "";

	public PublishWizard Model => _w;

	// Shown under the controls rather than replacing them.
	private void Status(string text, bool error)
	{
		// Red for errors, green for success; progress messages use gray and validation tips use
		// goldenrod, set directly elsewhere.
		_status.Text = text;
		_status.Foreground = error ? Brushes.IndianRed : Brushes.SeaGreen;
	}

	// ----- Navigation -----
	//
	// Next runs the step's check; when the service cannot be reached the
	// step offers to finish later.

	private async Task OnNext()
	{
		if (_working) return;
		// On the last step Next carries the close label, so it closes the window without running a
		// check.
		if (_w.IsLast) { Close(); return; }

		_working = true;
		// The body is disabled too, so no field can change the state while the async check reads
		// it.
		_next.IsEnabled = _later.IsEnabled = _back.IsEnabled = _body.IsEnabled = false;
		_busy.IsVisible = true;
		try
		{
			// Progress<string> captures the UI synchronization context when created here, so its
			// callback updates the status text on the UI thread.
			var check = await _w.NextAsync(new Progress<string>(m =>
			{
				_status.Text = m;
				_status.Foreground = Brushes.Gray;
			}));
			// A failed check does not redraw, so entered values stay; Later appears only when the
			// failure was unreachability, and Next then reads try again.
			if (!check.Ok)
			{
				_offline = check.Unreachable;
				_later.IsVisible = _offline;
				_later.Content = _w.Current.Field("finishLater");
				_next.Content = _offline ? _w.Current.Field("tryAgain") : _w.Text.nextLabel;
				Status(string.Join("\n", check.Errors), true);
				return;
			}
			// Success redraws the new step, which also hides Later and clears _offline.
			Render();
		}
		finally
		{
			// Runs on the failure return and on exceptions as well, so the controls are always
			// re-enabled.
			_working = false;
			_busy.IsVisible = false;
			_next.IsEnabled = _later.IsEnabled = _back.IsEnabled = _body.IsEnabled = true;
		}
	}

	// ----- Resuming, offering what was left -----
	//
	// Offers to finish the first publish that was left pending.

	public static async Task OfferPendingAsync(Window owner)
	{
		var book = PendingPublish.Default;
		var open = book.Open();
		// Nothing pending means no dialog at all; only the first open entry is offered, and the
		// rest are only counted in the message.
		if (open.Count <= 0) return;
		var p = open[0];

		// When the sealed pack is no longer where it was, ask to locate it
		// or to forget the pending entry.
		if (!File.Exists(p.SealedPath))
		{
			// The answer is "forget", "locate", or null when the user chose Not now or closed the
			// window.
			var answer = await AskMissingAsync(owner, p);
			if (answer == "forget") { book.Remove(p.PackageId); return; }
			if (answer != "locate") return;

			var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = $"Locate {p.PackageId} (.sisx)",
				FileTypeFilter = new[] { new FilePickerFileType("Packaged and protected pack") { Patterns = new[] { "*.sisx" } } },
			});
			// Cancelling or picking a file with no local path leaves the entry pending and
			// unchanged.
			var file = picked.Count == 0 ? null : picked[0].TryGetLocalPath();
			if (file is null) return;
			// Relocate returning false means the chosen file is not this pack; the user is told so
			// and the entry stays as it was.
			if (!book.Relocate(p.PackageId, file))
			{
				await AskMissingAsync(owner, p, wrongFile: true);
				return;
			}
			// A copy of the entry with the located path, so the resumed wizard works on the file
			// the user picked.
			p = p with { SealedPath = file };
		}

		var ask = new Window
		{
			Title = $"Finish publishing?{DevTag}",
			Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
		};

		// Only the Finish button sets this; closing the dialog from its title bar counts as Not
		// now.
		bool yes = false;
		var finish = new Button { Content = "Finish now" };
		finish.Classes.Add("accent");
		finish.IsDefault = true;
		var later = new Button { Content = "Not now" };
		finish.Click += (_, _) => { yes = true; ask.Close(); };
		later.Click += (_, _) => ask.Close();

		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		row.Children.Add(later);
		row.Children.Add(finish);

		var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
		// Stage "sale" means only the sale is left; any other stage asks for registration as well.
		var what = p.Stage == "sale" ? "connect its Gumroad sale" : "register it and connect its sale";
		panel.Children.Add(new SelectableTextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Text = $"You packaged and protected {p.PackageId} but didn't {what} yet, because the store couldn't be reached. "
				 + "Finish it now?" + (open.Count > 1 ? $"\n({open.Count - 1} more waiting.)" : ""),
		});
		panel.Children.Add(row);
		ask.Content = panel;
		await ask.ShowDialog(owner);
		if (!yes) return;

		// A fresh wizard resumes at the saved stage.
		var w = new PublishWizard(WizardText.Load());
		// Resume can return an error text; the window still opens and shows it in red rather than
		// refusing.
		var err = w.Resume(p);
		var dialog = new PublishWizardWindow(null, w);
		await dialog.ShowDialogAsyncWithError(owner, err);
	}

	private static async Task<string> AskMissingAsync(Window owner, PendingPublish.Entry p, bool wrongFile = false)
	{
		// Stays null unless a button sets it, so closing the window by other means returns null.
		string answer = null;
		var ask = new Window
		{
			Title = $"Finish publishing?{DevTag}",
			Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
		};
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		// Every button records its value and closes the dialog; the accent one is also the default
		// button for Enter.
		void Add(string text, string value, bool accent = false)
		{
			var b = new Button { Content = text };
			if (accent) { b.Classes.Add("accent"); b.IsDefault = true; }
			b.Click += (_, _) => { answer = value; ask.Close(); };
			row.Children.Add(b);
		}

		// After a wrong file only OK is offered, and it returns null, which callers treat as
		// stopping.
		if (wrongFile)
		{
			Add("OK", null, true);
		}
		else
		{
			Add("Forget it", "forget");
			Add("Not now", null);
			Add("Locate pack", "locate", true);
		}

		var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
		panel.Children.Add(new SelectableTextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Text = wrongFile
				? $"That file is not the packaged and protected pack {p.PackageId}."
				: $"Publishing {p.PackageId} is not finished, but its packaged and protected pack is no longer at\n{p.SealedPath}\nLocate the .sisx to finish publishing it.",
		});
		panel.Children.Add(row);
		ask.Content = panel;
		await ask.ShowDialog(owner);
		return answer;
	}

	private async Task ShowDialogAsyncWithError(Window owner, string err)
	{
		// The error is set once the window has opened, after the constructor's Render, so that
		// Render's cleared status does not overwrite it.
		if (err is not null) Opened += (_, _) => Status(err, true);
		await ShowDialog(owner);
	}

	// ----- Drawing one step -----

	public void Render()
	{
		var s = _w.Current;
		// Render always hides Later; only OnNext's unreachable path shows it again.
		_offline = false;
		_later.IsVisible = false;
		_progressText.Text = _w.Progress;
		_progress.Maximum = _w.Count;
		// The bar counts 1-based: with Count 8 and Index 2 it shows 3 of 8.
		_progress.Value = _w.Index + 1;

		_crumbs.Children.Clear();
		// One crumb per step: the current step bold, past and current at full opacity, later steps
		// at half.
		for (var i = 0; i < _w.Count; i++)
		{
			_crumbs.Children.Add(new SelectableTextBlock
			{
				Text = $"{i + 1}. {_w.Text.steps[i].title}",
				FontSize = 11,
				FontWeight = i == _w.Index ? FontWeight.Bold : FontWeight.Normal,
				Opacity = i <= _w.Index ? 1.0 : 0.5,
			});
		}

		_title.Text = s.title;
		// The finished step's summary comes from the first item of FinishedText; its second item
		// supplies the result lines in Finished.
		_summary.Text = s.id == "finished" ? _w.FinishedText().Item1 : s.summary;
		var help = new StackPanel { Spacing = 6 };
		foreach (var line in s.details)
			help.Children.Add(new SelectableTextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
		_help.Content = help;
		// The help expander starts open only on the buyertest step.
		_help.IsExpanded = s.id == "buyertest";

		_back.IsVisible = _w.CanGoBack;
		_next.Content = _w.IsLast ? _w.Text.closeLabel : _w.Text.nextLabel;
		// Cleared before the step builders run, so a status they set takes priority over the
		// validation tips below.
		_status.Text = "";

		_body.Children.Clear();
		// An unknown step id leaves the body empty but still shows the heading, help and tips.
		switch (s.id)
		{
			case "welcome": Welcome(s); break;
			case "instrument": Instrument(s); break;
			case "packid": PackId(s); break;
			case "seal": SealStep(s); break;
			case "sale": Sale(s); break;
			case "buyertest": BuyerTest(s); break;
			case "register": Register(s); break;
			case "finished": Finished(s); break;
		}

		// A step that is not yet done says so, in words, before you move on.
		var missing = _w.Validate().Tips;
		// Tips appear only when no step builder already wrote a status.
		if (missing.Count > 0 && _status.Text.Length == 0)
		{
			_status.Text = string.Join("\n", missing);
			_status.Foreground = Brushes.DarkGoldenrod;
		}
	}

	// ----- The steps -----
	//
	// Local filesystem paths throughout.

	private static TextBlock Label(string t) =>
		new() { Text = t, FontWeight = FontWeight.SemiBold };

	/// <summary>
	/// A path with a Browse button. Editing it only saves when you leave
	/// the box, so the load does not start on every keystroke.
	/// </summary>
	private Control PathRow(string value, Func<Task> browse, Action<string> changed = null)
	{
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		var tb = new TextBox { Text = value };
		if (changed is not null)
			tb.LostFocus += (_, _) => changed(tb.Text ?? "");
		var pick = new Button { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
		pick.Click += async (_, _) => await browse();
		Grid.SetColumn(pick, 1);
		row.Children.Add(tb);
		row.Children.Add(pick);
		return row;
	}

	private async Task<string> PickFile(string title, string pattern, string kind)
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = title,
			FileTypeFilter = new[] { new FilePickerFileType(kind) { Patterns = new[] { pattern } } },
		});
		// Cancelling, or picking a file that has no local path, yields null.
		return files.Count == 0 ? null : files[0].TryGetLocalPath();
	}

	private void Welcome(WizardStepText s)
	{
		_body.Children.Add(Label(s.Field("license")));
		_body.Children.Add(new SelectableTextBlock { Text = s.Field("hint"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 });
		_body.Children.Add(PathRow(_w.State.LicensePath, async () =>
		{
			var path = await PickFile(s.Field("license"), "*.sislic", "Publisher file");
			// A picked publisher file is loaded and the step redrawn, which shows the load result
			// below the row.
			if (path is not null) { _w.LoadPublisher(path); Render(); }
		}, p =>
		{
			// A typed path loads only when it differs and is non-empty, so leaving the box
			// untouched or cleared does not reload or drop the current publisher.
			if (p != _w.State.LicensePath && p.Length > 0) { _w.LoadPublisher(p); Render(); }
		}));

		// Only one message shows: success when a publisher loaded, else not-a-file, else the load
		// error; nothing if no file was tried.
		var pub = _w.State.Publisher;
		if (pub is not null)
			Status(s.Msg("ok", ("publisherId", pub.PublisherId), ("account", pub.Account)), false);
		else if (_w.State.LicenseNotAFile)
			Status(s.Msg("notAFile", ("text", _w.State.LicensePath)), true);
		else if (_w.State.PublisherError is { } bad)
			Status(s.Msg("invalid", ("error", bad)), true);

		// The token box follows only once a publisher is loaded and the model asks for a token.
		if (_w.State.Publisher is not null && _w.NeedsTokenPrompt)
			TokenBox(s);
	}

	private void Instrument(WizardStepText s)
	{
		var state = _w.State;
		_body.Children.Add(Label(s.Field("folder")));
		_body.Children.Add(PathRow(state.InstrumentFolder, async () =>
		{
			var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = s.Field("folder") });
			if (folders.Count > 0)
			{
				var path = folders[0].TryGetLocalPath();
				if (path is not null) { _w.LoadInstrument(path); Render(); }
			}
		}, p =>
		{
			// Unlike the publisher row, an emptied folder path is still passed to LoadInstrument.
			if (p != state.InstrumentFolder) { _w.LoadInstrument(p); Render(); }
		}));

		// Until the instrument's info has loaded, the step shows only the folder row.
		if (state.Info is null) return;

		var shown = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 8, 0, 0) };
		var box = new Border { Width = 140, Height = 140, Background = Brushes.Black, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 12, 0) };
		if (state.PreviewPath is not null)
		{
			// A preview that cannot be opened or decoded leaves the box empty, so the placeholder
			// below takes its place.
			try { box.Child = new Image { Source = new Avalonia.Media.Imaging.Bitmap(state.PreviewPath), Stretch = Stretch.Uniform }; }
			catch { /* fall back to the placeholder */ }
		}
		if (box.Child is null)
			box.Child = new SelectableTextBlock { Text = s.Field("preview") + "\n—", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };

		var right = new StackPanel { Spacing = 4 };
		right.Children.Add(Label(s.Field("name")));
		right.Children.Add(new SelectableTextBlock { Text = state.InstrumentName, FontSize = 16 });
		right.Children.Add(Label(s.Field("description")));
		// The description is rendered as Markdown, with a dash when it is blank.
		right.Children.Add(MarkdownView.Render(
			string.IsNullOrWhiteSpace(state.Info.Description) ? "—" : state.Info.Description,
			"#D0D3D8"));

		Grid.SetColumn(right, 1);
		shown.Children.Add(box);
		shown.Children.Add(right);
		_body.Children.Add(shown);
	}

	private void PackId(WizardStepText s)
	{
		var state = _w.State;
		var update = new CheckBox { Content = s.Field("update"), IsChecked = state.IsUpdate };
		update.IsCheckedChanged += (_, _) =>
		{
			// An indeterminate checkbox counts as unchecked; turning updates off clears the
			// previous pack path before redrawing.
			state.IsUpdate = update.IsChecked ?? false;
			if (!state.IsUpdate) state.PreviousSisx = "";
			Render();
		};
		_body.Children.Add(update);

		if (state.IsUpdate)
		{
			_body.Children.Add(Label(s.Field("previous")));
			_body.Children.Add(PathRow(state.PreviousSisx, async () =>
			{
				var path = await PickFile(s.Field("previous"), "*.sisx", "Packaged and protected pack");
				if (path is not null)
				{
					// UsePrevious returns a problem text or null; Render runs first because it
					// clears the status, so the problem shown afterwards survives.
					var problem = _w.UsePrevious(path);
					Render();
					if (problem is not null) Status(problem, true);
				}
			}));
		}

		_body.Children.Add(Label(s.Field("packName")));
		var name = new StackPanel { Orientation = Orientation.Horizontal };
		// The publisher id and a dot prefix the pack name, with "?" before a publisher is loaded.
		name.Children.Add(new SelectableTextBlock { Text = (state.Publisher?.PublisherId ?? "?") + ".", VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas,Menlo,monospace") });
		// For an update the name is read-only.
		var pack = new TextBox { Text = state.PackName, Width = 320, IsReadOnly = state.IsUpdate, FontFamily = new FontFamily("Consolas,Menlo,monospace") };
		// Each keystroke goes through SetPackName without a redraw, so the box keeps focus.
		pack.TextChanged += (_, _) => _w.SetPackName(pack.Text ?? "");
		name.Children.Add(pack);
		_body.Children.Add(name);

		_body.Children.Add(Label(s.Field("version")));
		var ver = new TextBox { Text = state.Version, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
		// The version is written straight to state on each keystroke, with no setter and no
		// redraw.
		ver.TextChanged += (_, _) => state.Version = ver.Text ?? "";
		_body.Children.Add(ver);
	}

	private void SealStep(WizardStepText s)
	{
		var state = _w.State;
		_body.Children.Add(Label(s.Field("output")));
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		var tb = new TextBox { Text = state.OutputPath };
		tb.TextChanged += (_, _) => _w.SetOutputPath(tb.Text ?? "");
		var save = new Button { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
		save.Click += async (_, _) =>
		{
			// The picker starts in the output path's folder, else the model's packs folder, which
			// is created first; a failure to create it is ignored.
			var dir = Path.GetDirectoryName(state.OutputPath);
			if (string.IsNullOrEmpty(dir)) dir = _w.PacksFolder;
			try { Directory.CreateDirectory(dir); } catch { }
			var start = await StorageProvider.TryGetFolderFromPathAsync(dir);
			var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
			{
				Title = s.Field("output"),
				DefaultExtension = "sisx",
				SuggestedFileName = Path.GetFileName(state.OutputPath),
				SuggestedStartLocation = start,
			});
			// A cancelled save picker gives null and leaves the path unchanged.
			var path = picked?.TryGetLocalPath();
			if (path is not null) { _w.SetOutputPath(path); Render(); }
		};
		Grid.SetColumn(save, 1);
		row.Children.Add(tb);
		row.Children.Add(save);
		_body.Children.Add(row);

		var demo = new CheckBox { Content = s.Field("includeDemo"), IsChecked = state.IncludeFullInstrumentAsDemo, Margin = new Thickness(0, 10, 0, 0) };
		demo.IsCheckedChanged += (_, _) => _w.SetIncludeFullInstrumentAsDemo(demo.IsChecked ?? false);
		_body.Children.Add(demo);
		_body.Children.Add(new SelectableTextBlock { Text = s.Field("includeDemoHint"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 });

		// The sealed message appears only when the sealed pack's id equals the current package id,
		// so a pack sealed under another id is not reported here.
		if (state.SealedPath is not null && state.SealedPackageId == state.PackageId)
			Status(s.Msg("sealed", ("path", state.SealedPath)), false);
	}

	private void TokenBox(WizardStepText welcome)
	{
		_body.Children.Add(Label(welcome.Field("token")));
		_body.Children.Add(new SelectableTextBlock { Text = welcome.Field("tokenHint"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 });
		var tok = new TextBox { Text = _w.State.ApiToken, PasswordChar = '•' };
		// The token is trimmed and stored on every keystroke; the password character only masks
		// what is shown.
		tok.TextChanged += (_, _) => _w.State.ApiToken = (tok.Text ?? "").Trim();
		_body.Children.Add(tok);
	}

	private void Register(WizardStepText s)
	{
		// The token box takes its wording from the first step's texts, the welcome step.
		if (_w.NeedsTokenPrompt) TokenBox(_w.Text.steps[0]);
		if (_w.State.Registered)
			Status(s.Msg("registered", ("packageId", _w.State.SealedPackageId ?? "")), false);
	}

	private void Sale(WizardStepText s)
	{
		var state = _w.State;

		// Here the token box appears only when the model needs a token, the wizard is at index 5
		// and going back is not possible.
		if (_w.NeedsTokenPrompt && _w.Index == 5 && !_w.CanGoBack)
			TokenBox(_w.Text.steps[0]);

		_body.Children.Add(Label(s.Field("productId")));
		var pid = new TextBox { Text = state.ProductId, Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
		pid.TextChanged += (_, _) => _w.SetProductId(pid.Text ?? "");
		_body.Children.Add(pid);

		// Opens the guide page; styled as a link.
		var guide = new Button { Content = s.Field("guide") };
		guide.Classes.Add("link");
		guide.Padding = new Thickness(0);
		guide.Background = Brushes.Transparent;
		guide.Foreground = Brushes.DodgerBlue;
		guide.Click += (_, _) =>
		{
			try
			{
				// UseShellExecute hands the URL to the system's default handler; any failure is
				// swallowed.
				Process.Start(new ProcessStartInfo(_w.Text.guideUrl) { UseShellExecute = true });
			}
			catch
			{
				// No browser to open it in.
			}
		};
		_body.Children.Add(guide);

		if (state.SaleConnected)
			Status(s.Msg("connected", ("productId", _w.State.ProductId)), false);
	}

	private void BuyerTest(WizardStepText s)
	{
		var state = _w.State;
		_body.Children.Add(Label(s.Field("buyerKey")));
		var key = new TextBox { Text = state.BuyerKey, Width = 360, HorizontalAlignment = HorizontalAlignment.Left, Watermark = "e.g. ABCD1234-EF567890-..." };
		// The buyer key is written to state on each keystroke without a redraw.
		key.TextChanged += (_, _) => state.BuyerKey = key.Text ?? "";
		_body.Children.Add(key);
	}

	private void Finished(WizardStepText s)
	{
		var state = _w.State;
		if (state.SealedPath is { } path)
		{
			var open = new Button { Content = s.Field("open") };
			open.Click += (_, _) =>
			{
				try
				{
					// Windows selects the file in Explorer and macOS reveals it with open -R; on
					// other systems the button does nothing.
					if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", $"/select,\"{path}\"");
					else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { "-R", path });
				}
				catch { /* no file manager to show it in */ }
			};
			_body.Children.Add(open);
		}

		// Each result line is goldenrod when flagged as a warning and green otherwise.
		foreach (var (text, warn) in _w.FinishedText().Item2)
			_body.Children.Add(new SelectableTextBlock
			{
				Text = text,
				TextWrapping = TextWrapping.Wrap,
				Foreground = warn ? Brushes.DarkGoldenrod : Brushes.SeaGreen,
				Margin = new Thickness(0, 6, 0, 0),
			});
	}
}
