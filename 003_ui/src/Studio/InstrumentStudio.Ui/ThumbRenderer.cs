using System.Security.Cryptography;
using System.Text;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using SkiaSharp;

namespace InstrumentStudio.Ui;

/// <summary>
/// Pictures for library items that ship none: the instrument is loaded on an isolated throwaway host,
/// one frame is painted and kept as a PNG in the cache, named after the package and its write time, so
/// it is drawn once per version. Rendering runs on one background thread, one item at a time.
/// </summary>
public static class ThumbRenderer
{
    private static readonly object Gate = new();
    private static readonly Queue<(CatalogItem Item, Action<CatalogItem, string> Done, object Owner)> Queue = new();
    private static bool _running;
    private static readonly Dictionary<object, int> Generations = new(ReferenceEqualityComparer.Instance);

    /// <summary>How many thumbnails are still to be rendered; raised from the rendering thread.</summary>
    public static event Action<int>? PendingChanged;

    /// <summary>Gives each item without a picture its thumbnail: a cached one at once, the others as they
    /// are rendered. A later call for the same list replaces that list's items still waiting.</summary>
    public static void Attach(IEnumerable<CatalogItem> items, Action<CatalogItem, string> done)
    {
        var list = items.Where(i => i.PreviewPath == null && !string.IsNullOrEmpty(i.LocalPath)).ToList();
        int left;
        lock (Gate)
        {
            Generations[items] = Generations.GetValueOrDefault(items) + 1;
            var others = Queue.Where(e => !ReferenceEquals(e.Owner, items)).ToList();
            Queue.Clear();
            foreach (var e in others) Queue.Enqueue(e);
            foreach (var item in list)
            {
                string thumb;
                try { thumb = CachePath(item.LocalPath!); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
                if (File.Exists(thumb)) done(item, thumb);
                else Queue.Enqueue((item, done, items));
            }
            left = Queue.Count;
            if (left > 0 && !_running)
            {
                _running = true;
                new Thread(Work) { IsBackground = true, Name = "thumbnails", Priority = ThreadPriority.BelowNormal }.Start();
            }
        }
        PendingChanged?.Invoke(left);
    }

    private static void Work()
    {
        while (true)
        {
            (CatalogItem Item, Action<CatalogItem, string> Done, object Owner) next;
            int generation;
            lock (Gate)
            {
                if (Queue.Count == 0) { _running = false; return; }
                next = Queue.Dequeue();
                generation = Generations[next.Owner];
            }
            var path = next.Item.LocalPath!;
            string? made = null;
            try
            {
                var thumb = CachePath(path);
                if (File.Exists(thumb) || TryRender(path, thumb)) made = thumb;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
            int left; bool current;
            lock (Gate) (left, current) = (Queue.Count, Generations[next.Owner] == generation);
            if (made != null && current) next.Done(next.Item, made);
            PendingChanged?.Invoke(left);
        }
    }

    /// <summary>Where the package's thumbnail is cached: named after its full path and its write time.</summary>
    public static string CachePath(string packagePath)
    {
        var full = Path.GetFullPath(packagePath);
        long ticks = File.Exists(full) ? File.GetLastWriteTimeUtc(full).Ticks
            : Directory.Exists(full) ? Directory.GetLastWriteTimeUtc(full).Ticks : 0;
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant() + "|" + ticks)))[..24];
        return Path.Combine(LocalCache.Root, "thumbs", key + ".png");
    }

    /// <summary>Opens the package, paints one frame (at most five seconds of script) and saves it as a PNG.</summary>
    public static bool TryRender(string packagePath, string thumbPath)
    {
        string root;
        try { root = PackageLoader.Open(packagePath); }
        catch (Exception) { return false; }
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var frame = RenderFrame(root, cts.Token);
        if (frame is null) return false;
        using var image = SKImage.FromBitmap(frame);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        if (data is null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(thumbPath)!);
        var tmp = thumbPath + ".tmp";
        File.WriteAllBytes(tmp, data.ToArray());
        File.Move(tmp, thumbPath, true);
        return true;
    }

    /// <summary>One frame of the instrument in the folder, from an isolated host whose script stops when
    /// the token is cancelled; null when it does not load.</summary>
    public static SKBitmap? RenderFrame(string root, CancellationToken token)
    {
        LuaInstrumentHost? host = null;
        try
        {
            host = new LuaInstrumentHost(PackageLoader.ReadInfo(root), new SimBus(), null);
            host.Api.Isolated = true;
            host.LimitRun(token);
            host.Load();
            return token.IsCancellationRequested ? null : host.Scene.Render();
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            try { host?.Dispose(); } catch { }
        }
    }
}
