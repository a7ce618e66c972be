using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace InstrumentStudio.Core.Panel
{
    public static class CaptureTrace
    {
        /// <summary>Rotate past this. Small on purpose: it is a diagnostic, not an archive.</summary>
        public static long MaxBytes { get; set; } = 256 * 1024;

        /// <summary>How often an ordinary frame may add a line.</summary>
        public static readonly TimeSpan AggregateEvery = TimeSpan.FromSeconds(1);

        /// <summary>How many of the first frames are written line by line as well, so the
        /// head of a session stays visible.</summary>
        public const int DetailFrames = 8;

        private static readonly object Gate = new object();
        private static FileStream? _stream;
        private static string? _openPath;

        public static string? LogFile { get; set; }

        /// <summary>The clock, in UTC ticks. Injected so the throttle is testable.</summary>
        public static Func<long>? UtcTicks { get; set; }

        /// <summary>How many lines were forced through to disk.</summary>
        public static int DurableFlushes { get; private set; }

        /// <summary>
        /// Records a visible moment against one window and, if the window's gate lets it
        /// through, writes it to the log.
        /// </summary>
        public static void Mark(PopoutSlot slot, string stage, string detail = "")
        {
            slot.Mark(stage, detail);
            string? path = LogFile;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            long now = UtcTicks?.Invoke() ?? DateTime.UtcNow.Ticks;
            if (slot.Trace.Accept(stage, detail, now, out bool force, out string? line)
                && line is not null)
            {
                Write(path, line, force);
            }
        }

        /// <summary>Writes one lifecycle line unconditionally. Start and stop are rare and the
        /// one human-readable way to know when a session began and ended.</summary>
        public static void Note(string stage, string detail)
        {
            string? path = LogFile;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string text = (detail ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (text.Length > 900)
            {
                text = text[..900];
            }
            Write(path, stamp + "Z stage=" + stage + (text.Length > 0 ? " " + text : ""),
                forceDisk: true);
        }

        /// <summary>
        /// Closes the handle and zeroes the flush counter. Tests only: it is how one test
        /// gets a clean file and a clean counter.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                CloseWriter();
                DurableFlushes = 0;
            }
        }

        /// <summary>
        /// Appends without reopening, rotating once the file would pass <see cref="MaxBytes"/>.
        /// </summary>
        private static void Write(string path, string line, bool forceDisk)
        {
            lock (Gate)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                    Ensure(path);
                    if (_stream!.Length > 0 && _stream.Length + bytes.Length > MaxBytes)
                    {
                        CloseWriter();
                        Rotate(path);
                        Ensure(path);
                    }
                    _stream!.Write(bytes, 0, bytes.Length);
                    // Durable only where it must be durable.
                    if (forceDisk)
                    {
                        _stream.Flush(true);
                        DurableFlushes++;
                    }
                    else
                    {
                        _stream.Flush(false);
                    }
                }
                catch
                {
                    // A log we cannot write is no reason to stop a live instrument.
                }
            }
        }

        /// <summary>Opens the stream for <paramref name="path"/>, reusing it if it is already
        /// open and reopening only if the path changed.</summary>
        private static void Ensure(string path)
        {
            if (_stream is not null && _openPath == path)
            {
                return;
            }
            CloseWriter();
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            _stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _openPath = path;
        }

        private static void CloseWriter()
        {
            try
            {
                _stream?.Dispose();
            }
            catch
            {
            }
            _stream = null;
            _openPath = null;
        }

        private static void Rotate(string path)
        {
            string previous = path + ".1";
            try
            {
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Move(path, previous);
                }
            }
            catch
            {
            }
        }
    }
}
