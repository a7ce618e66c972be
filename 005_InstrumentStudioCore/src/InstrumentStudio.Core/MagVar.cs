using System;

namespace InstrumentStudio.Core;

/// <summary>
/// Magnetic variation (declination) from the World Magnetic Model 2025 (NOAA/NGA, epoch 2025.0),
/// evaluated at sea level: degrees, east positive.
/// </summary>
public static class MagVar
{
    const double Epoch = 2025.0;
    const double RefRadius = 6371.2;          // geomagnetic reference radius, km
    const double WgsA = 6378.137;             // WGS84 semi-major axis, km
    const double WgsF = 1 / 298.257223563;
    const int MaxDegree = 12;

    // n, m, g, h, g per year, h per year (nT).
    static readonly double[,] Coefficients =
    {
        { 1, 0, -29351.8, 0.0, 12.0, 0.0 }, { 1, 1, -1410.8, 4545.4, 9.7, -21.5 },
        { 2, 0, -2556.6, 0.0, -11.6, 0.0 }, { 2, 1, 2951.1, -3133.6, -5.2, -27.7 }, { 2, 2, 1649.3, -815.1, -8.0, -12.1 },
        { 3, 0, 1361.0, 0.0, -1.3, 0.0 }, { 3, 1, -2404.1, -56.6, -4.2, 4.0 }, { 3, 2, 1243.8, 237.5, 0.4, -0.3 },
        { 3, 3, 453.6, -549.5, -15.6, -4.1 },
        { 4, 0, 895.0, 0.0, -1.6, 0.0 }, { 4, 1, 799.5, 278.6, -2.4, -1.1 }, { 4, 2, 55.7, -133.9, -6.0, 4.1 },
        { 4, 3, -281.1, 212.0, 5.6, 1.6 }, { 4, 4, 12.1, -375.6, -7.0, -4.4 },
        { 5, 0, -233.2, 0.0, 0.6, 0.0 }, { 5, 1, 368.9, 45.4, 1.4, -0.5 }, { 5, 2, 187.2, 220.2, 0.0, 2.2 },
        { 5, 3, -138.7, -122.9, 0.6, 0.4 }, { 5, 4, -142.0, 43.0, 2.2, 1.7 }, { 5, 5, 20.9, 106.1, 0.9, 1.9 },
        { 6, 0, 64.4, 0.0, -0.2, 0.0 }, { 6, 1, 63.8, -18.4, -0.4, 0.3 }, { 6, 2, 76.9, 16.8, 0.9, -1.6 },
        { 6, 3, -115.7, 48.8, 1.2, -0.4 }, { 6, 4, -40.9, -59.8, -0.9, 0.9 }, { 6, 5, 14.9, 10.9, 0.3, 0.7 },
        { 6, 6, -60.7, 72.7, 0.9, 0.9 },
        { 7, 0, 79.5, 0.0, -0.0, 0.0 }, { 7, 1, -77.0, -48.9, -0.1, 0.6 }, { 7, 2, -8.8, -14.4, -0.1, 0.5 },
        { 7, 3, 59.3, -1.0, 0.5, -0.8 }, { 7, 4, 15.8, 23.4, -0.1, 0.0 }, { 7, 5, 2.5, -7.4, -0.8, -1.0 },
        { 7, 6, -11.1, -25.1, -0.8, 0.6 }, { 7, 7, 14.2, -2.3, 0.8, -0.2 },
        { 8, 0, 23.2, 0.0, -0.1, 0.0 }, { 8, 1, 10.8, 7.1, 0.2, -0.2 }, { 8, 2, -17.5, -12.6, 0.0, 0.5 },
        { 8, 3, 2.0, 11.4, 0.5, -0.4 }, { 8, 4, -21.7, -9.7, -0.1, 0.4 }, { 8, 5, 16.9, 12.7, 0.3, -0.5 },
        { 8, 6, 15.0, 0.7, 0.2, -0.6 }, { 8, 7, -16.8, -5.2, -0.0, 0.3 }, { 8, 8, 0.9, 3.9, 0.2, 0.2 },
        { 9, 0, 4.6, 0.0, -0.0, 0.0 }, { 9, 1, 7.8, -24.8, -0.1, -0.3 }, { 9, 2, 3.0, 12.2, 0.1, 0.3 },
        { 9, 3, -0.2, 8.3, 0.3, -0.3 }, { 9, 4, -2.5, -3.3, -0.3, 0.3 }, { 9, 5, -13.1, -5.2, 0.0, 0.2 },
        { 9, 6, 2.4, 7.2, 0.3, -0.1 }, { 9, 7, 8.6, -0.6, -0.1, -0.2 }, { 9, 8, -8.7, 0.8, 0.1, 0.4 },
        { 9, 9, -12.9, 10.0, -0.1, 0.1 },
        { 10, 0, -1.3, 0.0, 0.1, 0.0 }, { 10, 1, -6.4, 3.3, 0.0, 0.0 }, { 10, 2, 0.2, 0.0, 0.1, -0.0 },
        { 10, 3, 2.0, 2.4, 0.1, -0.2 }, { 10, 4, -1.0, 5.3, -0.0, 0.1 }, { 10, 5, -0.6, -9.1, -0.3, -0.1 },
        { 10, 6, -0.9, 0.4, 0.0, 0.1 }, { 10, 7, 1.5, -4.2, -0.1, 0.0 }, { 10, 8, 0.9, -3.8, -0.1, -0.1 },
        { 10, 9, -2.7, 0.9, -0.0, 0.2 }, { 10, 10, -3.9, -9.1, -0.0, -0.0 },
        { 11, 0, 2.9, 0.0, 0.0, 0.0 }, { 11, 1, -1.5, 0.0, -0.0, -0.0 }, { 11, 2, -2.5, 2.9, 0.0, 0.1 },
        { 11, 3, 2.4, -0.6, 0.0, -0.0 }, { 11, 4, -0.6, 0.2, 0.0, 0.1 }, { 11, 5, -0.1, 0.5, -0.1, -0.0 },
        { 11, 6, -0.6, -0.3, 0.0, -0.0 }, { 11, 7, -0.1, -1.2, -0.0, 0.1 }, { 11, 8, 1.1, -1.7, -0.1, -0.0 },
        { 11, 9, -1.0, -2.9, -0.1, 0.0 }, { 11, 10, -0.2, -1.8, -0.1, 0.0 }, { 11, 11, 2.6, -2.3, -0.1, 0.0 },
        { 12, 0, -2.0, 0.0, 0.0, 0.0 }, { 12, 1, -0.2, -1.3, 0.0, -0.0 }, { 12, 2, 0.3, 0.7, -0.0, 0.0 },
        { 12, 3, 1.2, 1.0, -0.0, -0.1 }, { 12, 4, -1.3, -1.4, -0.0, 0.1 }, { 12, 5, 0.6, -0.0, -0.0, -0.0 },
        { 12, 6, 0.6, 0.6, 0.1, -0.0 }, { 12, 7, 0.5, -0.1, -0.0, -0.0 }, { 12, 8, -0.1, 0.8, 0.0, 0.0 },
        { 12, 9, -0.4, 0.1, 0.0, -0.0 }, { 12, 10, -0.2, -1.0, -0.1, -0.0 }, { 12, 11, -1.3, 0.1, -0.0, 0.0 },
        { 12, 12, -0.7, 0.2, -0.1, -0.1 },
    };

    /// <summary>Declination in degrees (east positive) at <paramref name="latDeg"/>/<paramref name="lonDeg"/> at sea
    /// level, at the instant <paramref name="utc"/> (null: now).</summary>
    public static double Declination(double latDeg, double lonDeg, DateTime? utc = null)
    {
        DateTime when = utc ?? DateTime.UtcNow;
        double year = when.Year + (when.DayOfYear - 1 + when.TimeOfDay.TotalDays) / (DateTime.IsLeapYear(when.Year) ? 366.0 : 365.0);
        double dt = year - Epoch;

        double lat = Math.Clamp(latDeg, -89.9999, 89.9999) * Math.PI / 180;
        double lon = lonDeg * Math.PI / 180;

        // Geodetic (WGS84, height 0) to geocentric spherical.
        double e2 = WgsF * (2 - WgsF);
        double sinLat = Math.Sin(lat);
        double rc = WgsA / Math.Sqrt(1 - e2 * sinLat * sinLat);
        double p = rc * Math.Cos(lat);
        double z = rc * (1 - e2) * sinLat;
        double r = Math.Sqrt(p * p + z * z);
        double latC = Math.Asin(z / r);

        // Schmidt semi-normalised associated Legendre functions of cos(colatitude), with their
        // derivatives by colatitude.
        double c = Math.Sin(latC), s = Math.Cos(latC);
        var P = new double[MaxDegree + 1, MaxDegree + 1];
        var dP = new double[MaxDegree + 1, MaxDegree + 1];
        P[0, 0] = 1;
        for (int n = 1; n <= MaxDegree; n++)
        {
            for (int m = 0; m <= n; m++)
            {
                if (m == n)
                {
                    double k = n == 1 ? 1 : Math.Sqrt((2.0 * n - 1) / (2.0 * n));
                    P[n, n] = k * s * P[n - 1, n - 1];
                    dP[n, n] = k * (c * P[n - 1, n - 1] + s * dP[n - 1, n - 1]);
                }
                else
                {
                    double back = n >= 2 ? Math.Sqrt((n - 1.0) * (n - 1.0) - m * m) : 0;
                    double pm2 = n >= 2 ? P[n - 2, m] : 0, dpm2 = n >= 2 ? dP[n - 2, m] : 0;
                    double norm = Math.Sqrt((double)n * n - (double)m * m);
                    P[n, m] = ((2 * n - 1) * c * P[n - 1, m] - back * pm2) / norm;
                    dP[n, m] = ((2 * n - 1) * (c * dP[n - 1, m] - s * P[n - 1, m]) - back * dpm2) / norm;
                }
            }
        }

        double x = 0, y = 0, zc = 0;
        for (int i = 0; i < Coefficients.GetLength(0); i++)
        {
            int n = (int)Coefficients[i, 0], m = (int)Coefficients[i, 1];
            double g = Coefficients[i, 2] + Coefficients[i, 4] * dt;
            double h = Coefficients[i, 3] + Coefficients[i, 5] * dt;
            double ratio = Math.Pow(RefRadius / r, n + 2);
            double cosM = Math.Cos(m * lon), sinM = Math.Sin(m * lon);
            x += ratio * (g * cosM + h * sinM) * dP[n, m];
            y += ratio * m * (g * sinM - h * cosM) * P[n, m];
            zc -= ratio * (n + 1) * (g * cosM + h * sinM) * P[n, m];
        }
        y /= Math.Max(s, 1e-10);

        // Back from geocentric to geodetic north.
        double psi = latC - lat;
        double north = x * Math.Cos(psi) - zc * Math.Sin(psi);
        return Math.Atan2(y, north) * 180 / Math.PI;
    }
}
