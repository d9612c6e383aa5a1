using System;

namespace NorraTia.Services;

/// <summary>One entry of a Windows event log.</summary>
public sealed class EventRow
{
    public DateTime Time { get; set; }
    public string Level { get; set; }
    public string Source { get; set; }
    public int EventId { get; set; }
    public string LogName { get; set; }
    public string Message { get; set; }

    /// <summary>The first line of the message, cut to fit a table cell.</summary>
    public string ShortMessage
    {
        get
        {
            // Only the text before the first newline. Trim also removes a trailing carriage
            // return.
            var line = (Message ?? "").Split('\n')[0].Trim();
            // A line over 160 characters keeps 159 plus an ellipsis, so the result is never longer
            // than 160.
            return line.Length <= 160 ? line : line.Substring(0, 159) + "…";
        }
    }
}
