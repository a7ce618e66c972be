/*
 * Walks the records of an ESRI shapefile, which come after its 100-byte file header, and yields
 * each part of every polygon record as a separate list of points. Record lengths are read
 * big-endian and record contents little-endian, as the format defines. Reading stops quietly at
 * the first record that is truncated or malformed.
 */
namespace InstrumentStudio.Core.Aviation;

// Minimal ESRI shapefile polygon reader, enough for FAA class airspace: polygon records
// (types 5, 15 and 25), each ring returned as its own polygon of latitude/longitude points.
internal static class Shapefile
{
    public static IEnumerable<List<(double Lat, double Lon)>> Polygons(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 100)
        {
            yield break;
        }

        int offset = 100;
        while (offset + 8 < bytes.Length)
        {
            // The record header stores the content length in 16-bit words, so it is doubled to get
            // bytes.
            int length = ReadBE(bytes, offset + 4) * 2;
            offset += 8;
            if (length < 4 || offset + length > bytes.Length)
            {
                yield break;
            }

            int type = ReadLE(bytes, offset);
            // Polygon, PolygonZ and PolygonM share the same layout for parts and XY points, so Z
            // and M data after the points is ignored. Other record types are skipped by their
            // length.
            if (type is 5 or 15 or 25)
            {
                // Bytes 4 to 35 of the record hold the bounding box, so the part count is at 36
                // and the point count at 40.
                int parts = ReadLE(bytes, offset + 36);
                int points = ReadLE(bytes, offset + 40);
                int partsAt = offset + 44;
                int pointAt = partsAt + parts * 4;
                // All of the points must fit within this record's length before any of them is
                // read.
                if (parts > 0 && points > 0 && pointAt + points * 16 <= offset + length)
                {
                    var starts = new int[parts];
                    for (int i = 0; i < parts; i++)
                    {
                        starts[i] = ReadLE(bytes, partsAt + i * 4);
                    }

                    for (int part = 0; part < parts; part++)
                    {
                        int first = starts[part];
                        // A part runs up to the next part's start index, and the last part runs up
                        // to the total point count. For example, starts [0, 5] with 9 points give
                        // rings of 5 and 4 points.
                        int last = part + 1 < parts ? starts[part + 1] : points;
                        var ring = new List<(double Lat, double Lon)>();
                        for (int point = first; point < last; point++)
                        {
                            double x = ReadDouble(bytes, pointAt + point * 16);
                            double y = ReadDouble(bytes, pointAt + point * 16 + 8);
                            // Shapefiles store X (longitude) before Y (latitude), so the order is
                            // swapped.
                            ring.Add((y, x));
                        }

                        yield return ring;
                    }
                }
            }

            offset += length;
        }
    }

    private static int ReadBE(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    private static int ReadLE(byte[] b, int at) => b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);

    private static double ReadDouble(byte[] b, int at) => BitConverter.ToDouble(b, at);
}
