using System;
using System.Windows.Input;

namespace NorraTia.App.Infrastructure;

/// <summary>A counted wait cursor: it shows while any piece of work is running.</summary>
public static class BusyCursor
{
    /// <summary>
    /// Not synchronized. Mouse.OverrideCursor must be set on the UI thread anyway, so Begin and End
    /// belong there.
    /// </summary>
    private static int _count;

    public static void Begin()
    {
        if (++_count == 1) Mouse.OverrideCursor = Cursors.Wait;
    }

    public static void End()
    {
        // Extra End calls are ignored instead of driving the count below zero.
        if (_count > 0 && --_count == 0) Mouse.OverrideCursor = null;
    }

    /// <summary>Begin now, End when the token is disposed.</summary>
    public static IDisposable Show()
    {
        Begin();
        return new Token();
    }

    private sealed class Token : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // Disposing a token twice ends it only once.
            if (_done) return;
            _done = true;
            End();
        }
    }
}
