/*
 * Creates a fresh SQLite file holding one nav table and fills it with the given rows through raw
 * P/Invoke calls. TryWrite deletes any old file, checks that the platform's native library loads,
 * opens the database, creates the table, then inserts each row with one reused prepared statement
 * inside a single transaction. Any failing result code or thrown exception yields false, and once
 * opened, the statement is finalized and the connection closed on every path.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core.Aviation;

// Writes navigation.sqlite3 through the SQLite C API directly; returns false when the native
// library is missing or the write fails.
internal static class SqliteNav
{
    /// <summary>
    /// SQLITE_TRANSIENT: SQLite copies each bound string right away, which is needed because the
    /// marshalled UTF-16 buffer is freed as soon as the bind call returns.
    /// </summary>
    private static readonly IntPtr Transient = new IntPtr(-1);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)] string file, out IntPtr db);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close(IntPtr db);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_exec(IntPtr db, string sql, IntPtr cb, IntPtr arg, out IntPtr err);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare16_v2(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql,
        int bytes, out IntPtr stmt, IntPtr tail);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_text16(IntPtr stmt, int index,
        [MarshalAs(UnmanagedType.LPWStr)] string? value, int bytes, IntPtr destructor);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_double(IntPtr stmt, int index, double value);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_step(IntPtr stmt);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_reset(IntPtr stmt);

    [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(IntPtr stmt);

    public static bool TryWrite(string path, IReadOnlyList<NavDatabaseWriter.NavRow> rows)
    {
        try
        {
            // Removing the old file means CREATE TABLE starts on an empty database. This runs
            // before the library check, so an old file is gone even when the method then returns
            // false.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            if (!NativeLibrary.TryLoad(Library(), out _))
            {
                return false;
            }

            // The imports bind through Live's resolver, which maps "sqlite3" to this platform's file.
            RuntimeHelpers.RunClassConstructor(typeof(Live).TypeHandle);

            // Any result other than zero (SQLITE_OK) counts as failure.
            if (sqlite3_open(path, out var db) != 0)
            {
                return false;
            }

            try
            {
                if (Exec(db, "CREATE TABLE nav (type TEXT, ident TEXT, name TEXT, lat REAL, lon REAL, freq REAL)") != 0)
                {
                    return false;
                }

                // One transaction covers all inserts. An early return skips COMMIT, and closing
                // the connection then rolls back the partial insert.
                if (Exec(db, "BEGIN") != 0)
                {
                    return false;
                }
                if (sqlite3_prepare16_v2(db, "INSERT INTO nav VALUES (?,?,?,?,?,?)", -1, out var stmt, IntPtr.Zero) == 0)
                {
                    try
                    {
                        foreach (var row in rows)
                        {
                            // Every row rebinds all six parameters, so no value carries over from
                            // the previous row. An empty row list still creates the table, commits
                            // and returns true.
                            sqlite3_bind_text16(stmt, 1, row.Type, -1, Transient);
                            sqlite3_bind_text16(stmt, 2, row.Ident, -1, Transient);
                            sqlite3_bind_text16(stmt, 3, row.Name, -1, Transient);
                            sqlite3_bind_double(stmt, 4, row.Lat);
                            sqlite3_bind_double(stmt, 5, row.Lon);
                            sqlite3_bind_double(stmt, 6, row.Freq);
                            // 101 is SQLITE_DONE, the only expected result for a completed INSERT.
                            if (sqlite3_step(stmt) != 101)
                            {
                                return false;
                            }

                            // Reset lets the same compiled statement run again for the next row.
                            sqlite3_reset(stmt);
                        }
                    }
                    finally
                    {
                        // The statement must be finalized before the connection is closed below.
                        sqlite3_finalize(stmt);
                    }
                }
                else
                {
                    return false;
                }

                return Exec(db, "COMMIT") == 0;
            }
            finally
            {
                sqlite3_close(db);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The error-message pointer from sqlite3_exec is discarded, so only the result code is
    /// checked.
    /// </summary>
    private static int Exec(IntPtr db, string sql) => sqlite3_exec(db, sql, IntPtr.Zero, IntPtr.Zero, out _);

    private static string Library() =>
        OperatingSystem.IsWindows() ? "sqlite3"
            : OperatingSystem.IsMacOS() ? "libsqlite3.dylib" : "libsqlite3.so.0";
}
