/*
 * Builds user-facing status text for data updates. Locked writes one message for a cycle the
 * subscription does not cover and ends it with exactly one renewal sentence. Join merges the
 * messages from several results into one line. Both pass their text through Collapse, which tidies
 * spacing left behind by removals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Aviation;

/// <summary>Account-update status text.</summary>
public static class DataUpdateText
{
    public const string Renew = "Renew or buy this cycle to unlock it.";
    public const string ReloadPanel = "Reload the panel to use the new data.";
    public const string ReloadStudio = "Reload the panel (or restart in the Instrument tab) to use the new data.";

    /// <summary>Builds the locked-cycle message, naming the cycle still in use when known, with one renewal sentence.</summary>
    public static string Locked(string serverMessage, string cycle, string active)
    {
        var message = string.IsNullOrWhiteSpace(serverMessage)
            ? $"Your database subscription does not cover cycle {cycle}."
            : serverMessage.Trim();
        // Strips every copy of Renew the server already included, so the sentence appended at the
        // end appears only once.
        while (message.Contains(Renew, StringComparison.Ordinal))
            message = message.Replace(Renew, string.Empty, StringComparison.Ordinal);
        // Drops the final period so that ". Still flying with" and the closing ". " join cleanly.
        // For example, "Cycle locked. Renew…" ends up as "Cycle locked".
        message = Collapse(message).Trim().TrimEnd('.', ' ');
        // Covers server text that held nothing but the renewal sentence.
        if (message.Length == 0) message = $"Your database subscription does not cover cycle {cycle}";
        if (!string.IsNullOrEmpty(active)) message += $". Still flying with {active}";
        return message + ". " + Renew;
    }

    /// <summary>Return one readable status and the reload-panel cue, but never duplicate either piece.</summary>
    public static string Join(IReadOnlyList<DataUpdateResult> results, string reloadWhenReady)
    {
        var fragments = new List<string>();
        foreach (var result in results)
        {
            var fragment = Collapse(result.Message ?? "");
            // Duplicates are compared after collapsing, and fragments keep the order they were
            // first seen.
            if (fragment.Length != 0 && !fragments.Contains(fragment)) fragments.Add(fragment);
        }
        var anyFinalIssue = results.Any(r => r.State is DataUpdateState.Locked or DataUpdateState.Error);
        var anyUpdated = results.Any(r => r.State == DataUpdateState.Updated);
        // The reload cue is added only when some result updated and no result is Locked or Error.
        if (anyUpdated && !anyFinalIssue && !string.IsNullOrWhiteSpace(reloadWhenReady))
            fragments.Add(reloadWhenReady.Trim());
        return string.Join(" ", fragments);
    }

    private static string Collapse(string text)
    {
        var result = text.Trim();
        while (result.Contains("  ", StringComparison.Ordinal))
            result = result.Replace("  ", " ", StringComparison.Ordinal);
        // Folds ". ." runs to a single period.
        while (result.Contains(". .", StringComparison.Ordinal))
            result = result.Replace(". .", ".", StringComparison.Ordinal);
        return result.Trim();
    }
}
