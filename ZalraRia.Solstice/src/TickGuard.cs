using System;

namespace ZalraRia.Solstice {
    // Keeps a season system running after one tick throws.
    //
    // The season systems run from update callbacks, and a throw escaping one
    // can mean the engine stops calling it. Reports are limited to one per
    // window so an error in a frame loop does not flood the log.
    //
    // Each system keeps its own next-report time, so a second failing system
    // is not hidden behind the first.
    public static class TickGuard {
        public const double WindowSeconds = 60;

        // True when the caller should report: the window has opened (or this
        // is the first throw). The next window opens one minute on.
        public static bool Report(ref double nextReportAt, double nowSeconds) {
            // A throw inside the window returns false and leaves the window where it is. A field
            // starting at 0 reports the first throw at any non-negative time.
            if (nowSeconds < nextReportAt) return false;
            nextReportAt = nowSeconds + WindowSeconds;
            return true;
        }

        // The callbacks call this; it never lets the tick's exception escape.
        public static void Run(Action tick, ref double nextReportAt,
                               double nowSeconds, Action<Exception> report) {
            // A null tick does nothing and leaves the window untouched.
            if (tick == null) return;
            try {
                tick();
            } catch (Exception e) {
                // The window advances even when report is null, so a throw with no reporter still
                // uses up that window.
                if (Report(ref nextReportAt, nowSeconds) && report != null) report(e);
            }
        }
    }
}
