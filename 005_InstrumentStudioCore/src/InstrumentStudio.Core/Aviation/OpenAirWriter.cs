/*
 * Turns every polygon ring in the airspace shapefiles under a NASR folder into an OpenAir airspace
 * block and writes them all to airspace.txt in the given folder. Shapefile.Polygons reads the
 * rings, and ClassOf takes the airspace class from the shapefile's name. The method returns the
 * number of blocks written; it is 0 when no shapefile's name matches, and then no file is written.
 */
using System.Globalization;
using System.Text;

namespace InstrumentStudio.Core.Aviation;

// Writes a pack's airspace/airspace.txt in OpenAir format from the FAA class airspace shapefiles
// found in the NASR data.
public static class OpenAirWriter
{
    public static int Write(string nasrDir, string airspaceDir)
    {
        var shapefiles = Directory.EnumerateFiles(nasrDir, "*.shp", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).Contains("Class", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(f).Contains("Airspace", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (shapefiles.Count == 0)
        {
            return 0;
        }

        Directory.CreateDirectory(airspaceDir);
        var text = new StringBuilder();
        text.AppendLine("* Simulation Instruments US cycle — FAA NASR, not for navigation");
        int count = 0;
        foreach (var shapefile in shapefiles)
        {
            // One class applies to every polygon in the file.
            var cls = ClassOf(shapefile);
            foreach (var polygon in Shapefile.Polygons(shapefile))
            {
                // Rings with fewer than three points are skipped and not counted, so the numbers
                // in the AN names stay consecutive.
                if (polygon.Count < 3)
                {
                    continue;
                }

                count++;
                text.AppendLine($"AC {cls}");
                // The count runs across all files, so names such as "C 12" are unique in the
                // output.
                text.AppendLine($"AN {cls} {count}");
                // Every block gets the same fixed floor of 0 and ceiling of 18000.
                text.AppendLine("AL 0");
                text.AppendLine("AH 18000");
                foreach (var (lat, lon) in polygon)
                {
                    // The invariant culture keeps '.' as the decimal separator, as in "DP
                    // 40.123456 -75.000000".
                    text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"DP {lat:F6} {lon:F6}"));
                }

                text.AppendLine();
            }
        }

        File.WriteAllText(Path.Combine(airspaceDir, "airspace.txt"), text.ToString());
        return count;
    }

    /// <summary>
    /// Looks for the marker with or without an underscore, so "CLASS_B" and "ClassB" both give "B".
    /// Any other name falls back to "E".
    /// </summary>
    private static string ClassOf(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
        if (name.Contains("CLASS_B") || name.Contains("CLASSB")) return "B";
        if (name.Contains("CLASS_C") || name.Contains("CLASSC")) return "C";
        if (name.Contains("CLASS_D") || name.Contains("CLASSD")) return "D";
        return "E";
    }
}
