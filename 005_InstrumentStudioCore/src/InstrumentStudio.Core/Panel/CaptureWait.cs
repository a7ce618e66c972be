using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// What to say while a pop-out waits for its first frame, so "no picture
    /// yet" is told apart from "nothing will ever happen".
    /// </summary>
    /// <remarks>
    /// The wait gets named, so a user can see the pick landed and see which
    /// window it is waiting on. After a few seconds a longer sentence explains
    /// that a still window may take a moment. Once the capture genuinely fails,
    /// the text is the capture's own reason.
    /// </remarks>
    public static class CaptureWait
    {
        /// <summary>
        /// How long a wait may look like a wait before the longer sentence is
        /// added. Set well clear of a normal start, so a healthy capture never
        /// shows it.
        /// </summary>
        public static readonly TimeSpan HintAfter = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The wait at its current length. The long sentence is held back until
        /// <see cref="HintAfter"/> has passed on this same wait, so a capture
        /// that starts normally never shows it.
        /// </summary>
        public static string Waiting(string? window, TimeSpan waited)
        {
            string target = string.IsNullOrWhiteSpace(window) ? "the window" : window.Trim();
            string text = "Waiting for the picture from " + target + "…";
            if (waited >= HintAfter)
            {
                text += " If the window is still, it can take a moment. The picture appears as soon as that window draws.";
            }
            return text;
        }

        /// <param name="status">The static-worded status, or null.</param>
        /// <param name="stage">The newest stored stage, or null.</param>
        /// <param name="detail">The stage's detail, or empty.</param>
        /// <param name="frames">Frames delivered so far. Any at all means the picture is here.</param>
        /// <param name="arrived">Arrivals so far.</param>
        /// <param name="window">The chosen window, so the wait can name it.</param>
        /// <param name="waited">How long this wait has lasted.</param>
        /// <returns>
        /// The sentence to show, or "" when there is nothing worth saying. Pure,
        /// which is what lets the test cover the stall and the failure without showing
        /// any window.
        /// </returns>
        public static string Text(
            string? status,
            string? stage,
            string? detail,
            long frames,
            long arrived,
            string? window = null,
            TimeSpan waited = default)
        {
            if (frames > 0)
            {
                return "";
            }
            bool failed = status == "unavailable"
                || stage is "start-failed" or "copy-failed" or "fault";
            if (failed)
            {
                return !string.IsNullOrEmpty(detail) ? detail : "The window did not start.";
            }
            return Waiting(window, waited);
        }

        /// <summary>
        /// <see cref="Text"/> phrased for the backdrop's body, which answers a
        /// question rather than labelling a picture. Empty once a frame is
        /// here, because the picture answers it then.
        /// </summary>
        public static string Held(
            string? status,
            string? stage,
            string? detail,
            long frames,
            long arrived,
            string? window = null,
            TimeSpan waited = default)
        {
            string reason = Text(status, stage, detail, frames, arrived, window, waited);
            return reason.Length == 0
                ? ""
                : "No picture yet, so this step stays here. " + reason;
        }
    }
}
