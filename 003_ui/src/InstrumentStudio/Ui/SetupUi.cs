using System.Net.Http.Json;
using InstrumentStudio.Core.Setup;

namespace InstrumentStudio.Ui;

/// <summary>
/// The setup flows, as one call each, so the panel opens them without ever touching the
/// view, the request, the route or the file format.
/// </summary>
public static class SetupUi
{
    public sealed record Result(SetupOutcome Outcome, IReadOnlyDictionary<string, string> Values, string Notice);

    /// <summary>
    /// Set up for this computer. The published list is looked up while the window is open,
    /// and a list that arrives is offered to the wizard.
    /// </summary>
    public static async Task<Result> ShowWizard(Avalonia.Controls.Window owner, string uuid,
        string instrumentName, IReadOnlyList<InstrumentSetting> settings, string? author = null)
    {
        var local = SetupListSource.Local(uuid);
        var wizard = new SetupWizard(local, instrumentName, settings,
            SetupSources.MadeByCydeMex(author));

        var fetch = SetupListSource.TryFetchAsync(uuid);
        var shown = SetupFlowWindow.Show(owner, wizard, "Set up");
        Adopt(wizard, fetch);

        await shown;

        var notice = await Send(wizard.Submission, wizard.Outcome == SetupOutcome.Finished);
        return new Result(wizard.Outcome,
            wizard.Outcome == SetupOutcome.Finished ? wizard.ValuesToWrite : new Dictionary<string, string>(),
            notice);
    }

    /// <summary>The second step, for settings already at work; one screen, nothing written.</summary>
    public static async Task<Result> ShowShare(Avalonia.Controls.Window owner, string uuid,
        string instrumentName, IReadOnlyDictionary<string, string> values, string? simulator = null, string? aircraft = null)
    {
        var wizard = new SetupShareWizard(uuid, instrumentName, values, simulator, aircraft);
        await SetupFlowWindow.Show(owner, wizard, "Share this setup");

        var notice = await Send(wizard.Submission, savedLocally: false);
        return new Result(wizard.Outcome, new Dictionary<string, string>(), notice);
    }

    /// <summary>
    /// Waits for the list and hands it over. The wizard is given it on the window's own
    /// thread; any failure is ignored.
    /// </summary>
    private static async Task Adopt(SetupWizard wizard, Task<SetupList?> fetch)
    {
        try
        {
            var list = await fetch.ConfigureAwait(false);
            if (list is null) return;

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => wizard.TryAdopt(list));
        }
        catch { }
    }

    /// <summary>
    /// Sends for review and says, in one line, how that went: sent, too many from this
    /// network, or not sent. Network failures and timeouts become a notice, not an error.
    /// </summary>
    private static async Task<string> Send(SetupSubmission? submission, bool savedLocally)
    {
        if (submission is null) return "";

        var saved = savedLocally ? " Your settings on this computer were still saved." : "";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.PostAsync(SetupListSource.SubmitUrl, JsonContent.Create(new
            {
                instrument = submission.Instrument,
                instrumentName = submission.InstrumentName,
                simulator = submission.Simulator,
                aircraft = submission.Aircraft,
                properties = submission.Properties.Select(p => new { name = p.Name, value = p.Value }),
                madeThisAircraft = submission.MadeThisAircraft,
                developerName = submission.DeveloperName ?? "",
                contactEmail = submission.ContactEmail ?? "",
            }));

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return "Too many setups were sent from this network in the last hour. Please wait and try again." + saved;

            return response.IsSuccessStatusCode
                ? "Sent for review. Other people will not see it until CydeMex approves it."
                : "The setup could not be sent for review." + saved;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "The setup could not be sent for review." + saved;
        }
    }
}
