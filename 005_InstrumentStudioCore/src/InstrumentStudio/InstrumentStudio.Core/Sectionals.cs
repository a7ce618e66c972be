/*
 * Finds which FAA chart in the current set covers a latitude and longitude, and builds XYZ map
 * tiles for it in the background. EnsureFor picks the chart, uses the shared Busy set to skip
 * charts already being built, and hands the chart to Build on a pool thread. Build downloads and
 * extracts the cycle's zip when no GeoTIFF is present yet, then reprojects it to Web Mercator with
 * gdalwarp and tiles it with gdal2tiles, updating Status as it goes. A ".done" file holding the
 * cycle string marks a finished chart, and IsBuilt, BuiltFolders and ChartFor's ordering all test
 * for it. Overloads without a ChartSet argument read the static Set each time they are called.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;

namespace InstrumentStudio.Core;

/// <summary>FAA charts for the moving map: which chart covers a position, and
/// downloading and tiling it on demand.</summary>
public static class Sectionals
{
    /// <summary>
    /// Passed to gdal2tiles as the zoom range "5-12".
    /// </summary>
    public const int MinZoom = 5;
    public const int MaxZoom = 12;

    /// <summary>
    /// Overloads without a ChartSet parameter read this when called, so changing it redirects later
    /// lookups and builds.
    /// </summary>
    public static ChartSet Set { get; set; } = ChartSet.Sectional;

    /// <summary>
    /// Anchor for the 56-day cycles. Dates before it still land on a cycle start because
    /// CurrentCycle floors negative counts.
    /// </summary>
    private static readonly DateTime CycleBase = new DateTime(2026, 10, 29);
    /// <summary>
    /// Holds "set/chart" keys for builds in progress. Every access locks on the set itself, because
    /// EnsureFor and the background tasks touch it from different threads.
    /// </summary>
    private static readonly HashSet<string> Busy = new HashSet<string>();

    /// <summary>
    /// Written from the background build, so readers may see it change at any time. It is null once
    /// a build completes.
    /// </summary>
    public static string? Status { get; private set; }
    /// <summary>
    /// Set only when a build throws, and cleared whenever a new build starts.
    /// </summary>
    public static bool Failed { get; private set; }

    public static string Attribution => Set switch
    {
        ChartSet.IfrLow => "FAA IFR Enroute Low · not for navigation",
        ChartSet.IfrHigh => "FAA IFR Enroute High · not for navigation",
        _ => "FAA VFR sectional · not for navigation",
    };

    /// <summary>
    /// Downloads go under "src" and generated tiles under "tiles" beneath this folder.
    /// </summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CydeMex", "Sectionals");

    public static string TileFolder => Path.Combine(Root, "tiles");
    public static string SourceFolder => Path.Combine(Root, "src");

    private static string SetLabel(ChartSet set) => set switch
    {
        ChartSet.IfrLow => "IFR Low",
        ChartSet.IfrHigh => "IFR High",
        _ => "sectional",
    };

    /// <summary>
    /// For example, IfrLow "ENR_L06N" becomes "IFR Low L06N chart", and the sectional
    /// "Salt_Lake_City" becomes "Salt Lake City sectional".
    /// </summary>
    private static string NiceOf(ChartSet set, string chart)
    {
        if (set != ChartSet.Sectional)
            return chart.Replace("ENR_", SetLabel(set) + " ") + " chart";
        return chart.Replace('_', ' ') + " sectional";
    }

    /// <summary>
    /// Sectional entries have no zip column, so their name doubles as the zip name. IFR entries
    /// carry it separately, because ENR_L06N and ENR_L06S share "enr_l06".
    /// </summary>
    public static IEnumerable<(string Name, double North, double South, double West, double East, string Zip)> ChartsOf(ChartSet set) => set switch
    {
        ChartSet.IfrLow => IfrLow,
        ChartSet.IfrHigh => IfrHigh,
        _ => Charts.Select(c => (c.Name, c.North, c.South, c.West, c.East, c.Name)),
    };

    /// <summary>The start of the 56-day chart cycle that <paramref name="today"/> falls in.</summary>
    public static DateTime CurrentCycle(DateTime today)
    {
        // Floor keeps negative offsets on cycle boundaries. For example, 100 days after the base
        // gives 1.78, floored to 1, so the base plus 56 days. Ten days before gives -0.18, floored
        // to -1, so the base minus 56 days.
        int cycles = (int)Math.Floor((today.Date - CycleBase).Days / 56d);
        return CycleBase.AddDays(cycles * 56);
    }

    /// <summary>
    /// Bounds are inclusive, so a point on a shared edge matches several charts. For example,
    /// latitude 42, longitude -117 lies in both Klamath_Falls and Salt_Lake_City, and both centres
    /// are equally far away. OrderBy is a stable sort, so when neither is built the earlier list
    /// entry, Klamath_Falls, wins. Longitude distance is scaled by the cosine of latitude, and the
    /// result is null when no chart contains the point.
    /// </summary>
    public static string? ChartFor(double lat, double lon) => ChartFor(Set, lat, lon);

    /// <summary>The chart covering a position: built charts first, then the one whose
    /// centre is nearest.</summary>
    public static string? ChartFor(ChartSet set, double lat, double lon) =>
        ChartsOf(set)
            .Where(c => lat <= c.North && lat >= c.South && lon >= c.West && lon <= c.East)
            .OrderBy(c => IsBuilt(set, c.Name) ? 0 : 1)
            .ThenBy(c => Math.Pow(lat - (c.North + c.South) / 2, 2)
                       + Math.Pow((lon - (c.West + c.East) / 2) * Math.Cos(lat * Math.PI / 180), 2))
            .Select(c => c.Name)
            .FirstOrDefault();

    public static string ChartFolder(string chart) => ChartFolder(Set, chart);

    /// <summary>
    /// IFR charts get their own subfolder, so their names never mix with sectional folders.
    /// </summary>
    public static string ChartFolder(ChartSet set, string chart) => set switch
    {
        ChartSet.IfrLow => Path.Combine(TileFolder, "IFR_Low", chart),
        ChartSet.IfrHigh => Path.Combine(TileFolder, "IFR_High", chart),
        _ => Path.Combine(TileFolder, chart),
    };

    public static string DoneMarker(string chart) => DoneMarker(Set, chart);

    /// <summary>
    /// The marker sits inside the tile folder and is written only after tiling succeeds.
    /// </summary>
    public static string DoneMarker(ChartSet set, string chart) => Path.Combine(ChartFolder(set, chart), ".done");

    public static IEnumerable<string> BuiltFolders()
    {
        // Set is read once, so the filter and the folder paths use the same set even if it changes
        // meanwhile.
        var set = Set;
        return ChartsOf(set)
            .Where(c => IsBuilt(set, c.Name))
            .Select(c => ChartFolder(set, c.Name));
    }

    public static bool IsBuilt(string chart) => IsBuilt(Set, chart);

    /// <summary>
    /// A chart counts as built as soon as its marker file exists.
    /// </summary>
    public static bool IsBuilt(ChartSet set, string chart) => File.Exists(DoneMarker(set, chart));

    private static string FirstLine(string message)
    {
        // Keeps exception text to one line of at most 160 characters plus an ellipsis, for display
        // in Status.
        string line = message.Split('\n')[0].Trim();
        if (line.Length <= 160) return line;
        return line.Substring(0, 160) + "…";
    }

    /// <summary>Starts building the chart for a position in the background unless it is
    /// already built or being built.</summary>
    public static void EnsureFor(double lat, double lon, Action? onDone = null)
    {
        var set = Set;
        string? chart = ChartFor(set, lat, lon);
        // Nothing to do when no chart covers the position or it already has a marker.
        if (chart is null || IsBuilt(set, chart)) return;

        lock (Busy)
        {
            // HashSet.Add returns false for a key that is already present, so a second call for a
            // chart under construction returns without starting another build.
            if (!Busy.Add(set + "/" + chart)) return;
        }

        // Status and Failed are reset before the task starts, so a caller sees "Preparing" right
        // away.
        Failed = false;
        string nice = NiceOf(set, chart);
        Status = "Preparing " + nice + "…";

        // onDone runs only after a successful build. Any exception, including a failed download or
        // tool run, is turned into a Status message instead of propagating.
        Task.Run(async () =>
        {
            try
            {
                await Build(set, chart);
                onDone?.Invoke();
            }
            catch (Exception ex)
            {
                Status = "The " + nice + " could not be built: " + FirstLine(ex.Message);
                Failed = true;
            }
            finally
            {
                // The key is removed on success and on failure alike, so a failed chart can be
                // tried again on a later call.
                lock (Busy)
                {
                    Busy.Remove(set + "/" + chart);
                }
            }
        });
    }

    /// <summary>
    /// Also used as the exception text when gdalwarp cannot be found.
    /// </summary>
    public static string MissingChartMessage() => "Sectional chart isn't available yet.";

    private static string? Tool(string name)
    {
        // Searches these fixed directories in order and returns the first match, or null if none
        // has the tool.
        foreach (var dir in new[] { "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin" })
        {
            string candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static Task Build(string chart) => Build(ChartSet.Sectional, chart);

    public static async Task Build(ChartSet set, string chart)
    {
        // First throws if the name is not in the set. Under EnsureFor that ends up as the failure
        // status.
        var c = ChartsOf(set).First(x => x.Name == chart);
        bool sectional = set == ChartSet.Sectional;
        // Invariant MM-dd-yyyy formatting keeps the source folder, the download path and the
        // marker contents the same in every locale.
        string cycle = CurrentCycle(DateTime.Today).ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
        string src = Path.Combine(SourceFolder, cycle);
        Directory.CreateDirectory(src);

        // Sectional GeoTIFFs are matched by the name with spaces plus "SEC". IFR GeoTIFFs are
        // matched by exact file name.
        string pattern = sectional ? c.Name.Replace('_', ' ') + "*SEC*.tif" : c.Name + ".tif";
        string nice = NiceOf(set, chart);
        // A GeoTIFF already extracted for this cycle skips the download entirely.
        string? tif = Directory.GetFiles(src, pattern).FirstOrDefault();

        if (tif is null)
        {
            Status = "Downloading " + nice + "…";
            string zip = Path.Combine(src, c.Zip + ".zip");
            string url = sectional
                ? $"https://aeronav.faa.gov/visual/{cycle}/sectional-files/{c.Zip}.zip"
                : $"https://aeronav.faa.gov/enroute/{cycle}/{c.Zip}.zip";
            // The whole zip is held in memory before it is written, within a ten-minute timeout.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                byte[] bytes = await http.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(zip, bytes);
            }
            // Extraction overwrites files left by an earlier attempt.
            ZipFile.ExtractToDirectory(zip, src, true);
            tif = Directory.GetFiles(src, pattern).FirstOrDefault()
                ?? throw new FileNotFoundException("no GeoTIFF in " + c.Zip + ".zip");
        }

        // gdalwarp and some gdal2tiles are required, and the ".py" script name is tried before the
        // plain one.
        string warp = Tool("gdalwarp") ?? throw new FileNotFoundException(MissingChartMessage());
        string? translate = Tool("gdal_translate");
        string tiles = Tool("gdal2tiles.py") ?? Tool("gdal2tiles") ?? throw new FileNotFoundException("gdal2tiles not found");

        Status = "Building " + nice + "… 0%";
        // The reprojected Web Mercator GeoTIFF, kept in the source folder so later builds can
        // reuse it.
        string merc = Path.Combine(src, chart + ".3857.tif");
        var cutline = new List<string>();
        string input;
        if (sectional)
        {
            // The cutline traces the chart's bounds so the crop removes the printed collar.
            string cut = Path.Combine(src, chart + ".cut.csv");
            File.WriteAllText(cut, CutlineCsv(c.North, c.South, c.West, c.East));
            input = Path.Combine(src, chart + ".rgb.vrt");
            // Expanding the palette to RGB lets bilinear resampling blend colours rather than
            // palette indices.
            await Run(translate!, new[] { "-of", "VRT", "-expand", "rgb", tif, input });
            // The cutline coordinates are plain longitude and latitude, hence EPSG:4326.
            cutline.AddRange(new[] { "-cutline", cut, "-cutline_srs", "EPSG:4326", "-crop_to_cutline" });
        }
        else
        {
            // IFR charts are warped as they are, with no cutline.
            input = tif;
        }

        Status = "Building " + nice + "… 10%";
        // Reprojection is skipped when the Mercator file exists and is no newer than its source.
        if (!File.Exists(merc) || File.GetLastWriteTimeUtc(merc) < File.GetLastWriteTimeUtc(tif))
        {
            // -dstalpha adds an alpha band, so areas outside the chart or the cutline come out
            // transparent in the tiles.
            var warpArgs = new List<string> { "-overwrite", "-t_srs", "EPSG:3857", "-r", "bilinear", "-dstalpha" };
            warpArgs.AddRange(cutline);
            // Writing to a temporary file and then moving it means an interrupted warp never
            // leaves a partial file that would pass the timestamp check above.
            string partial = Path.Combine(src, chart + ".3857.tmp.tif");
            warpArgs.AddRange(new[] { "-co", "COMPRESS=DEFLATE", "-co", "TILED=YES", "-co", "BIGTIFF=IF_SAFER", input, partial });
            await Run(warp, warpArgs);
            File.Move(partial, merc, true);
        }

        Status = "Building " + nice + "… 30%";
        // Tiling progress is mapped onto 30–100%. For example, 50% from gdal2tiles shows as 30 +
        // 50·70/100 = 65%.
        await Run(tiles,
            new[] { "--xyz", "-z", $"{MinZoom}-{MaxZoom}", "-r", "bilinear", "--processes=4", "-w", "none", merc, ChartFolder(set, chart) },
            pct => Status = $"Building {nice}… {30 + pct * 70 / 100}%");

        // Written last, so an interrupted build is never reported as built.
        File.WriteAllText(DoneMarker(set, chart), cycle);
        Status = null;
    }

    /// <summary>A CSV with one WKT polygon tracing the chart's bounds in quarter-degree
    /// steps, for cutting off the chart's collar.</summary>
    public static string CutlineCsv(double n, double s, double w, double e)
    {
        // Invariant culture keeps '.' as the decimal separator, which WKT requires.
        var inv = CultureInfo.InvariantCulture;
        var points = new List<string>();
        // The ring runs along the top from west to east, then down the east side, back along the
        // bottom and up the west side. For Seattle (49, 44.5, -125, -117) that gives 32 top points
        // and 18 east-side points. When a bound is not a multiple of 0.25, as with 43.67, the last
        // step on that side is shorter.
        for (double lon = w; lon < e; lon += 0.25)
            points.Add(string.Format(inv, "{0} {1}", lon, n));
        for (double lat = n; lat > s; lat -= 0.25)
            points.Add(string.Format(inv, "{0} {1}", e, lat));
        for (double lon = e; lon > w; lon -= 0.25)
            points.Add(string.Format(inv, "{0} {1}", lon, s));
        for (double lat = s; lat < n; lat += 0.25)
            points.Add(string.Format(inv, "{0} {1}", w, lat));
        // Repeating the first point closes the ring, as a WKT polygon requires.
        points.Add(points[0]);
        // The WKT is quoted because it contains commas.
        return "id,WKT\n1,\"POLYGON((" + string.Join(",", points) + "))\"\n";
    }

    private static async Task Run(string exe, IEnumerable<string> args, Action<int>? progress = null)
    {
        // Both streams are redirected: stderr supplies the error text and stdout supplies the
        // progress numbers.
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // A fixed PATH lets a gdal2tiles script and its children find GDAL in the same directories
        // Tool searches.
        info.Environment["PATH"] = "/opt/homebrew/bin:/usr/local/bin:/usr/bin:/bin";

        using var process = Process.Start(info)!;
        // Stderr is drained at the same time as stdout so that neither pipe can fill up and stall
        // the child process.
        var errTask = process.StandardError.ReadToEndAsync();
        var outTask = Task.Run(async () =>
        {
            var buf = new char[256];
            string num = "";
            int read;
            // Digits accumulate across reads, and any non-digit ends a number. Values up to 100
            // are reported, so output like "0...10...20." reports 0, 10 and 20.
            while ((read = await process.StandardOutput.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (char.IsDigit(buf[i]))
                    {
                        num += buf[i];
                    }
                    else
                    {
                        if (num.Length > 0 && int.TryParse(num, out int pct) && pct <= 100)
                            progress?.Invoke(pct);
                        num = "";
                    }
                }
            }
        });

        // Both readers are awaited after exit, so the full stderr is available for the error
        // message.
        await process.WaitForExitAsync();
        string err = await errTask;
        await outTask;
        // A non-zero exit becomes an exception carrying the tool's file name and its trimmed
        // stderr.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(Path.GetFileName(exe) + ": " + err.Trim());
    }

    /// <summary>
    /// Bounds are in degrees, north and south latitude then west and east longitude. They drive
    /// ChartFor matching and the cutline.
    /// </summary>
    public static readonly (string Name, double North, double South, double West, double East)[] Charts =
    {
        ("Seattle", 49, 44.5, -125, -117),
        ("Great_Falls", 49, 44.5, -117, -109),
        ("Billings", 49, 44.5, -109, -101),
        ("Twin_Cities", 49, 44.5, -101, -93),
        ("Green_Bay", 48.25, 43.67, -93, -85),
        ("Lake_Huron", 48, 44, -85, -77),
        ("Montreal", 48, 44, -77, -69),
        ("Halifax", 48, 44, -69, -61),
        ("Klamath_Falls", 44.5, 40, -125, -117),
        ("Salt_Lake_City", 44.5, 40, -117, -109),
        ("Cheyenne", 44.5, 40, -109, -101),
        ("Omaha", 44.5, 40, -101, -93),
        ("Chicago", 44, 40, -93, -85),
        ("Detroit", 44, 40, -85, -77),
        ("New_York", 44, 40, -77, -69),
        ("San_Francisco", 40, 36, -125, -118),
        ("Las_Vegas", 40, 35.75, -118, -111),
        ("Denver", 40, 35.75, -111, -104),
        ("Wichita", 40, 36, -104, -97),
        ("Kansas_City", 40, 36, -97, -90),
        ("St_Louis", 40, 36, -91, -84),
        ("Cincinnati", 40, 36, -85, -78),
        ("Washington", 40, 36, -79, -72),
        ("Los_Angeles", 36, 32, -122, -115),
        ("Phoenix", 35.75, 31.25, -116, -109),
        ("Albuquerque", 36, 32, -109, -102),
        ("Dallas-Ft_Worth", 36, 32, -102, -95),
        ("Memphis", 36, 32, -95, -88),
        ("Atlanta", 36, 32, -88, -81),
        ("Charlotte", 36, 32, -82, -75),
        ("El_Paso", 32, 28, -109, -103),
        ("San_Antonio", 32, 28, -103, -97),
        ("Houston", 32, 28, -97, -91),
        ("New_Orleans", 32, 28, -91, -85),
        ("Jacksonville", 32, 28, -85, -79),
        ("Brownsville", 28, 24, -103, -97),
        ("Miami", 28, 24, -83, -77),
    };

    /// <summary>
    /// The bounds are the chart extents used by ChartFor, and the last column is the zip name used
    /// for the download.
    /// </summary>
    public static readonly (string Name, double North, double South, double West, double East, string Zip)[] IfrLow =
    {
        ("ENR_L01", 50.139767, 41.297288, -128.225602, -118.391577, "enr_l01"),
        ("ENR_L02", 44.315979, 35.77136, -126.827322, -118.927429, "enr_l02"),
        ("ENR_L03", 40.788201, 31.687074, -124.28, -116.808211, "enr_l03"),
        ("ENR_L04", 36.810195, 30.448568, -123.139416, -113.18335, "enr_l04"),
        ("ENR_L05", 36.554399, 29.094086, -119.446672, -105.952644, "enr_l05"),
        ("ENR_L06N", 35.107903, 31.170432, -108.378111, -101.044898, "enr_l06"),
        ("ENR_L06S", 31.861121, 28.207004, -106.883863, -102.680434, "enr_l06"),
        ("ENR_L07", 37.347349, 32.738519, -122.208456, -112.836242, "enr_l07"),
        ("ENR_L08", 38.048098, 33.199359, -115.541034, -102.737542, "enr_l08"),
        ("ENR_L09", 42.915151, 34.349783, -122.946181, -103.403974, "enr_l09"),
        ("ENR_L10", 41.505559, 36.729871, -108.791458, -92.852491, "enr_l10"),
        ("ENR_L11", 46.796577, 36.821112, -124.778239, -103.577855, "enr_l11"),
        ("ENR_L12", 46.015885, 39.678481, -110.583763, -90.350391, "enr_l12"),
        ("ENR_L13", 51.861113, 40.834262, -125.746705, -99.859489, "enr_l13"),
        ("ENR_L14", 49.60115, 43.701666, -107.404995, -85.905519, "enr_l14"),
        ("ENR_L15", 38.42308, 34.523209, -106.480778, -93.747925, "enr_l15"),
        ("ENR_L16", 38.423054, 34.605671, -97.160034, -84.414008, "enr_l16"),
        ("ENR_L17", 35.288148, 31.631091, -103.547715, -91.318383, "enr_l17"),
        ("ENR_L18", 35.28751, 31.260011, -94.603583, -82.410531, "enr_l18"),
        ("ENR_L19", 32.162516, 28.463371, -104.176249, -92.445686, "enr_l19"),
        ("ENR_L20", 29.054722, 25.473531, -102.888781, -91.603794, "enr_l20"),
        ("ENR_L21", 31.798463, 22.327316, -100.521534, -73.984607, "enr_l21"),
        ("ENR_L22", 32.15346, 28.075542, -93.679091, -81.950335, "enr_l22"),
        ("ENR_L23", 28.181017, 23.408705, -86.24971, -74.952582, "enr_l23"),
        ("ENR_L24", 36.023091, 25.671731, -83.907915, -78.342925, "enr_l24"),
        ("ENR_L25", 37.131318, 33.836391, -86.766575, -77.847365, "enr_l25"),
        ("ENR_L26", 39.266499, 36.004866, -85.88835, -77.422319, "enr_l26"),
        ("ENR_L27", 41.558726, 37.559225, -95.550463, -82.252994, "enr_l27"),
        ("ENR_L28", 44.681055, 40.499263, -94.046367, -80.10696, "enr_l28"),
        ("ENR_L29", 41.36155, 37.886169, -84.616021, -75.12738, "enr_l29"),
        ("ENR_L30", 43.506033, 39.966632, -83.897244, -74.099193, "enr_l30"),
        ("ENR_L31", 48.601101, 41.529678, -92.133128, -73.709941, "enr_l31"),
        ("ENR_L32", 51.216532, 37.960645, -83.66999, -60.263581, "enr_l32"),
        ("ENR_L33", 45.30793, 38.51155, -77.596599, -66.339644, "enr_l33"),
        ("ENR_L34", 44.494097, 36.181032, -79.133407, -70.172349, "enr_l34"),
        ("ENR_L35", 39.707835, 31.713968, -81.161538, -71.822779, "enr_l35"),
        ("ENR_L36", 41.039009, 32.851665, -81.86398, -73.544009, "enr_l36"),
    };

    /// <summary>
    /// The same layout as IfrLow.
    /// </summary>
    public static readonly (string Name, double North, double South, double West, double East, string Zip)[] IfrHigh =
    {
        ("ENR_H01", 52.983802, 38.776456, -135.130353, -103.002276, "enr_h01"),
        ("ENR_H02", 50.179984, 42.712568, -110.95851, -80.578043, "enr_h02"),
        ("ENR_H03", 46.665931, 32.503029, -132.600542, -103.429818, "enr_h03"),
        ("ENR_H04", 40.166501, 26.594583, -128.505809, -101.864427, "enr_h04"),
        ("ENR_H05", 43.799775, 36.333895, -109.426697, -81.966776, "enr_h05"),
        ("ENR_H06", 37.349032, 29.92142, -108.589118, -83.542443, "enr_h06"),
        ("ENR_H07", 30.912394, 23.638571, -107.587101, -84.565028, "enr_h07"),
        ("ENR_H08", 32.115134, 21.517785, -92.400075, -68.944543, "enr_h08"),
        ("ENR_H09", 38.585268, 27.240125, -90.504165, -65.011474, "enr_h09"),
        ("ENR_H10", 45.028618, 33.278023, -89.841123, -61.993398, "enr_h10"),
        ("ENR_H11", 50.59012, 38.691653, -89.843528, -59.576223, "enr_h11"),
        ("ENR_H12", 47.370493, 27.705342, -87.962553, -67.51889, "enr_h12"),
    };
}
