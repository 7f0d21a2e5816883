/*
 * Starts a single owl window per session; a second launch only signals the first to reveal itself
 * and then exits. A named mutex decides which process owns the window, and a named auto-reset
 * event carries the reveal request. The --self-test flag skips this check.
 */
using System;
using System.Threading;
using System.Windows;

namespace ZalreZo
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool selfTest = Array.IndexOf(args, "--self-test") >= 0;
            using (new Mutex(true, @"Local\SelrirexOwlWidget", out bool owned))
            {
                // If the event cannot be opened, for example before the running instance has
                // created it, the error is ignored and the process still exits.
                if (!owned && !selfTest) { try { using (var existing = EventWaitHandle.OpenExisting(@"Local\SelrirexOwlReveal")) existing.Set(); } catch { } return; }
                var application = new Application();
                var window = new OwlWindow(selfTest, Array.IndexOf(args, "--diagnostics") >= 0);
                using (var reveal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SelrirexOwlReveal"))
                {
                    // The wait callback runs on a thread pool thread, so Reveal is sent to the
                    // window's dispatcher; passing false keeps the wait armed for later signals.
                    var registration = ThreadPool.RegisterWaitForSingleObject(reveal, (state, timedOut) => window.Dispatcher.BeginInvoke(new Action(window.Reveal)), null, -1, false);
                    application.Run(window);
                    registration.Unregister(null);
                }
            }
        }
    }
}
