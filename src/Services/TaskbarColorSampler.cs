/*
 * Estimates the taskbar's background color as a "#RRGGBB" string by capturing the screen area of
 * the Shell_TrayWnd window and averaging its most common color bucket. SampleHex puts a
 * lock-protected cache in front of the capture. Without forceRefresh, a cached value is returned
 * as is; with it, a new capture happens at most once every two seconds. Invalidate clears the
 * cache, so the next call captures again. A failed capture returns the previous value, or null if
 * there is none.
 */
using System.Drawing;
using System.Linq;
using AudioRoller.Interop;

namespace AudioRoller.Services;

internal static class TaskbarColorSampler
{
    private static readonly object CacheLock = new();

    private static readonly TimeSpan MinimumSampleInterval = TimeSpan.FromSeconds(2);
    private static DateTime _lastSampleUtc;
    private static string? _lastSample;

    public static void Invalidate()
    {
        lock (CacheLock)
        {
            _lastSample = null;
            _lastSampleUtc = DateTime.MinValue;
        }
    }

    public static string? SampleHex(bool forceRefresh = false)
    {
        // The capture runs while the lock is held, so concurrent callers wait for it rather than
        // capturing twice.
        lock (CacheLock)
        {
            // For example, with a cache set one second ago, a call without force returns the
            // cache. A forced call also returns it through the next check. A forced call three
            // seconds later captures again.
            if (!forceRefresh && _lastSample is not null)
            {
                return _lastSample;
            }

            if (_lastSample is not null && DateTime.UtcNow - _lastSampleUtc < MinimumSampleInterval)
            {
                return _lastSample;
            }

            var sample = SampleHexCore();
            if (sample is not null)
            {
                _lastSample = sample;
                _lastSampleUtc = DateTime.UtcNow;
            }

            // A failed capture leaves both the old value and its timestamp in place.
            return sample ?? _lastSample;
        }
    }

    private static string? SampleHexCore()
    {
        var taskbar = TaskbarNative.FindWindow("Shell_TrayWnd", null);
        // A missing window or a rectangle under 2 pixels leaves nothing usable to sample.
        if (taskbar == IntPtr.Zero || !TaskbarNative.GetWindowRect(taskbar, out var rect) ||
            rect.Width < 2 || rect.Height < 2)
        {
            return null;
        }

        try
        {
            using var bitmap = new Bitmap(rect.Width, rect.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
            }

            // Count quantized colors along a few lines across the taskbar
            // and average the most common group as its background color.
            var samples = new List<(byte R, byte G, byte B)>();
            // On a vertical taskbar, the steps run down its height instead of along its width.
            var horizontal = rect.Width >= rect.Height;
            const int alongSteps = 48;
            double[] acrossFractions = [0.25, 0.5, 0.75];
            // Steps 1 through 46 of 48 skip one step at each end, and three lines across give 138
            // samples. For example, on a 1920×48 taskbar the first sample lands at
            // x=(int)(1920×1.5/48)=60 and y=(int)(48×0.25)=12.
            for (var stepIndex = 1; stepIndex < alongSteps - 1; stepIndex++)
            {
                var alongFraction = (stepIndex + 0.5) / alongSteps;
                foreach (var acrossFraction in acrossFractions)
                {
                    var x = horizontal ? (int)(rect.Width * alongFraction) : (int)(rect.Width * acrossFraction);
                    var y = horizontal ? (int)(rect.Height * acrossFraction) : (int)(rect.Height * alongFraction);
                    var pixel = bitmap.GetPixel(x, y);
                    samples.Add((pixel.R, pixel.G, pixel.B));
                }
            }

            if (samples.Count == 0)
            {
                return null;
            }

            // Dividing by 16 puts each channel into one of 16 buckets, so R values 200 and 207
            // both fall into bucket 12. On a tie, the group seen first wins, because the ordering
            // is stable.
            var best = samples
                .GroupBy(p => (R: p.R / 16, G: p.G / 16, B: p.B / 16))
                .OrderByDescending(group => group.Count())
                .First()
                .ToArray();
            // Math.Round rounds midpoints to even, so an average of 32.5 becomes 32. Averages of
            // 32, 32 and 40 give "#202028".
            var r = (byte)Math.Round(best.Average(p => p.R));
            var g = (byte)Math.Round(best.Average(p => p.G));
            var b = (byte)Math.Round(best.Average(p => p.B));
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException)
        {
            // These capture and drawing errors return null, so SampleHex falls back to its cache.
            return null;
        }
    }
}
