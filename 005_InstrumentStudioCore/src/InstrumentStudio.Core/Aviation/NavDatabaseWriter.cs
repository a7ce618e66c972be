/*
 * Reads the airport, navaid and fix CSVs under a NASR folder into one in-memory row list, then
 * writes that list to a JSON file and a SQLite database and returns how many rows of each kind it
 * kept. Build chooses a row type from each file's name and passes the file to Read. Read finds the
 * columns by header name, splits each line with Split, and drops rows without an ident or a usable
 * coordinate. The same list goes to WriteJson and then to SqliteNav.
 */
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core.Aviation;

// Builds a pack's navigation database from the downloaded NASR CSV files: airports, navaids and
// fixes, written to the given JSON file and SQLite database.
public static class NavDatabaseWriter
{
    /// <summary>
    /// One output record for both the JSON and the SQLite table. Type is "APT", "NAV" or "FIX", and
    /// Freq is 0 when the file has no usable frequency.
    /// </summary>
    public readonly record struct NavRow(string Type, string Ident, string Name, double Lat, double Lon, double Freq);

    public static NavBuild Build(string nasrDir, string sqlitePath, string jsonPath)
    {
        var rows = new List<NavRow>();
        foreach (var file in Directory.EnumerateFiles(nasrDir, "*.csv", SearchOption.AllDirectories))
        {
            // File names are matched without regard to case. A name containing more than one
            // marker is read once, by the first branch that matches.
            var name = Path.GetFileName(file).ToUpperInvariant();
            if (name.Contains("APT_BASE"))
            {
                rows.AddRange(Read(file, "APT"));
            }
            else if (name.Contains("NAV_BASE"))
            {
                rows.AddRange(Read(file, "NAV"));
            }
            else if (name.Contains("FIX_BASE"))
            {
                rows.AddRange(Read(file, "FIX"));
            }
        }

        // Only the SQLite file's folder is created here, before either file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(sqlitePath)!);
        WriteJson(jsonPath, rows);
        SqliteNav.TryWrite(sqlitePath, rows);
        // The counts come from the in-memory rows, so they are the same whether or not the SQLite
        // write succeeded.
        return new NavBuild
        {
            Airports = rows.Count(r => r.Type == "APT"),
            Navaids = rows.Count(r => r.Type == "NAV"),
            Fixes = rows.Count(r => r.Type == "FIX")
        };
    }

    /// <summary>
    /// A lazy iterator, so the reader stays open until AddRange in Build has read every row. A file
    /// with no header, or with no ident, latitude or longitude column, yields nothing.
    /// </summary>
    private static IEnumerable<NavRow> Read(string path, string type)
    {
        using var reader = new StreamReader(path);
        var first = reader.ReadLine();
        if (first is null)
        {
            yield break;
        }

        var header = Split(first);
        int ident = Col(header, "ARPT_ID", "NAV_ID", "FIX_ID", "ID");
        int name = Col(header, "ARPT_NAME", "NAV_NAME", "NAME", "FIX_NAME");
        int lat = Col(header, "LAT_DECIMAL", "LATITUDE", "LAT_DEG");
        int lon = Col(header, "LONG_DECIMAL", "LONGITUDE", "LON_DECIMAL", "LONG_DEG");
        int freq = Col(header, "FREQ", "FREQUENCY", "NAV_FREQ");
        if (ident < 0 || lat < 0 || lon < 0)
        {
            yield break;
        }

        string? raw;
        while ((raw = reader.ReadLine()) != null)
        {
            var cols = Split(raw);
            if (ident >= cols.Count || lat >= cols.Count || lon >= cols.Count)
            {
                continue;
            }

            var id = cols[ident].Trim();
            if (id.Length == 0 || !TryCoord(cols[lat], out var a) || !TryCoord(cols[lon], out var o))
            {
                continue;
            }

            // When there is no name column, the ident is used as the label.
            var label = name >= 0 && name < cols.Count ? cols[name].Trim() : id;
            var f = 0.0;
            if (freq >= 0 && freq < cols.Count)
            {
                // If the text does not parse, TryParse leaves f at 0.
                double.TryParse(cols[freq], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f);
            }

            yield return new NavRow(type, id, label, a, o, f);
        }
    }

    private static void WriteJson(string path, IReadOnlyList<NavRow> rows)
    {
        // Serialized as a JSON array of objects whose property names are the record's names, such
        // as "Ident" and "Lat".
        var output = rows.Select(r => new { r.Type, r.Ident, r.Name, r.Lat, r.Lon, r.Freq });
        File.WriteAllText(path, JsonSerializer.Serialize(output));
    }

    /// <summary>
    /// Returns the first header column that matches any of the aliases, ignoring case, or -1.
    /// Column order decides the result, not alias order: for the header [NAME, ARPT_ID] and the
    /// ident aliases, the result is 1.
    /// </summary>
    private static int Col(IReadOnlyList<string> cols, params string[] names)
    {
        for (int i = 0; i < cols.Count; i++)
        {
            if (names.Any(n => cols[i].Equals(n, StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits on commas that are outside double quotes and drops the quote characters, so a,"b,c",d
    /// gives [a, b,c, d]. A trailing comma adds one empty value.
    /// </summary>
    private static List<string> Split(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        values.Add(current.ToString());
        return values;
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal point is always '.'. Values with a
    /// magnitude above 180 are rejected.
    /// </summary>
    private static bool TryCoord(string text, out double value)
    {
        text = text.Trim();
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && Math.Abs(value) <= 180;
    }
}
