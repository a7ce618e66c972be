using System.Text;

namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// Packages and protects the chosen folders of a bulk run one by one, and registers the results;
/// a folder that fails is noted with the reason and the run carries on.
/// </summary>
public static class BulkSealRunner
{
    /// <summary>How far a run is: Done of Total, at Item.</summary>
    public sealed record ProgressInfo(int Done, int Total, BulkItem Item);

    /// <summary>Seals each selected, valid folder into its .sisx under the publisher's id + "." +
    /// its pack name. One already in the output folder is skipped unless overwrite is set.</summary>
    public static void Run(PublisherIdentity publisher, List<BulkItem> items, string catalog, string output,
        string version, bool overwrite, IProgress<ProgressInfo>? progress = null)
    {
        if (BulkSealScan.IsInside(output, catalog))
            throw new InvalidOperationException("Choose an output folder outside the catalog folder.");
        Directory.CreateDirectory(output);
        var work = items.Where(i => i.Selected && i.Invalid == null).ToList();
        foreach (var item in items.Except(work))
        {
            item.Status = BulkStatus.Skipped;
            item.Reason = item.Invalid != null ? "Can't be packaged and protected: " + item.Invalid : "Not selected.";
        }
        int done = 0;
        foreach (var item in work)
        {
            progress?.Report(new ProgressInfo(done, work.Count, item));
            if (item.AlreadySealed && !overwrite)
            {
                item.Status = BulkStatus.Skipped;
                item.Reason = "Already packaged and protected in the output folder; not replaced.";
            }
            else
            {
                try
                {
                    item.PackageId = SealAndPublish.Seal(publisher, item.Folder, item.OutputPath,
                        publisher.PublisherId + "." + item.PackName, version);
                    item.Status = BulkStatus.Sealed;
                    item.Reason = item.OutputPath;
                }
                catch (Exception e)
                {
                    item.Status = BulkStatus.Failed;
                    item.Reason = e.Message;
                }
            }
            progress?.Report(new ProgressInfo(++done, work.Count, item));
        }
    }

    /// <summary>Registers every packed-and-protected item with the store. One the store refuses keeps
    /// its state with the store's reason; a store that cannot be reached stops the run.</summary>
    public static async Task RegisterAsync(PublisherIdentity publisher, List<BulkItem> items, string apiToken,
        string? baseUrl = null, HttpMessageHandler? handler = null, byte[]? rootPublicKey = null,
        IProgress<ProgressInfo>? progress = null)
    {
        var work = items.Where(i => i.Status == BulkStatus.Sealed).ToList();
        int done = 0;
        foreach (var item in work)
        {
            progress?.Report(new ProgressInfo(done, work.Count, item));
            try
            {
                await SealAndPublish.RegisterAsync(publisher, item.OutputPath, apiToken, null, baseUrl, handler, rootPublicKey);
                item.Status = BulkStatus.Registered;
                item.Reason = "Registered; connect its sale in Package & Protect.";
            }
            catch (ServiceException e)
            {
                item.Reason = "Not registered: " + e.Message;
            }
            progress?.Report(new ProgressInfo(++done, work.Count, item));
        }
    }

    /// <summary>The run's report as CSV: one line per folder.</summary>
    public static string Csv(IEnumerable<BulkItem> items)
    {
        static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("Instrument,Folder,Package id,Result,Detail,Output\r\n");
        foreach (var i in items)
            sb.Append(string.Join(",", Q(i.Name), Q(i.RelativePath), Q(i.PackageId), Q(i.Status.ToString()),
                Q(i.Reason), Q(i.OutputPath))).Append("\r\n");
        return sb.ToString();
    }
}
