/*
 * Holds a transcribed text and timestamp, displayed as 24-hour HH:mm.
 */
namespace Spoken.Avalonia
{
    public class TranscriptionItem
    {
        public string Text { get; set; } = "";
        public DateTime Timestamp { get; set; }

        public string FormattedTime => Timestamp.ToString("HH:mm");
    }
}
