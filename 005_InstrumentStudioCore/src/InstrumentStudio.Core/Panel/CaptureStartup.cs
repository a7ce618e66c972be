using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// Diagnostic lines for a capture session's startup: the thread and apartment it
    /// started on, and the failure it raised, formatted in one place.
    /// </summary>
    public static class CaptureStartup
    {
        /// <summary>Which thread and which apartment the session is starting in.</summary>
        public static string Place(int threadId, string apartment)
            => "thread=" + threadId + " apt=" + apartment;

        /// <summary>The failure's HRESULT in hex, followed by its message.</summary>
        public static string Failure(Exception ex) => "hr=" + ex.HResult.ToString("X8") + " " + ex.Message;

        /// <summary>Logs the failure and hands the same exception back so the caller can
        /// rethrow it. Logging is best-effort and never replaces the exception.</summary>
        public static Exception Keep(Exception ex, Action<string> log)
        {
            try { log(Failure(ex)); } catch { /* best-effort; the exception below still propagates */ }
            return ex;
        }
    }
}
