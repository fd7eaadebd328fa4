/*
 * Runs every test action on one background STA thread that consumes a queue. A WinForms timer on
 * that thread closes Mono's message box forms and records their captions, but it ticks only while
 * the thread pumps messages, as WaitFor, Pump and modal loops do. Find walks the control tree
 * depth first. DeviceStandIn uses socat to link a pseudo-terminal at a port path to device.exe
 * running under mono, and gathers that process's stderr into Log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RensaRen.FirmwareFlasher.Tests
{
    /// <summary>
    /// Drives forms as a user does: on an STA thread, pumping messages, finding controls by text.
    /// Message boxes are closed as they appear and their captions kept.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Cleared at the start of each Run and written by the watcher tick; both happen on the UI
        /// thread, as do the tests that read it.
        /// </summary>
        public static readonly List<string> MessageBoxCaptions = new List<string>();

        /// <summary>
        /// The static initializer starts the UI thread the first time Ui is used.
        /// </summary>
        private static readonly BlockingCollection<Action> queue = StartUiThread();

        /// <summary>
        /// Runs the test on the one UI thread that every test shares, and waits for it.
        /// </summary>
        public static void Run(Action test)
        {
            // Set inside the queued action on the UI thread and read here only after done has been
            // signalled.
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                queue.Add(delegate
                {
                    // Clearing first means each test sees only the captions of its own message
                    // boxes.
                    MessageBoxCaptions.Clear();
                    try { test(); }
                    catch (Exception error) { failure = error; }
                    done.Set();
                });
                done.Wait();
            }
            // Rethrows on the calling thread so that xUnit records the failure; the inner
            // exception keeps the original stack trace.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> actions = new BlockingCollection<Action>();
            Thread thread = new Thread(delegate()
            {
                // Ticks every 100 ms, but only while this thread is pumping; between tests the
                // thread blocks in GetConsumingEnumerable and nothing is closed.
                System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer { Interval = 100 };
                watcher.Tick += delegate
                {
                    // ToList takes a copy, because Close removes forms from OpenForms while the
                    // loop runs.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        MessageBoxCaptions.Add(form.Text);
                        form.Close();
                    }
                };
                watcher.Start();
                // Runs the queued actions one at a time in the order they were added, and blocks
                // while the queue is empty.
                foreach (Action action in actions.GetConsumingEnumerable()) action();
            });
            // As a background thread, it does not keep the test process alive after the tests end.
            thread.IsBackground = true;
            // The apartment state must be set before Start; clipboard access from WinForms needs
            // STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return actions;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before any wait, so a condition already true returns at
            // once; otherwise it is checked again after each pump and 20 ms sleep.
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                // A control of type T that fails the match still has its children searched; the
                // first hit in pre-order wins.
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        public static T Find<T>(Control root, string textStart) where T : Control
        {
            // The ordinal prefix match lets a caption with a suffix, such as a frequency in
            // brackets, match its leading text.
            return Find<T>(root, control => control.Text.StartsWith(textStart, StringComparison.Ordinal));
        }

        public static void Click(Control root, string textStart)
        {
            Button button = Find<Button>(root, textStart);
            Assert.True(button != null && button.Enabled, "button " + textStart + " is not there or not enabled");
            // The assertion before PerformClick turns a missing or disabled button into a clear
            // failure instead of a NullReferenceException or a click that does nothing.
            button.PerformClick();
        }

        public static string RepositoryFile(string relative)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "stubs"))) directory = Path.GetDirectoryName(directory);
            return Path.Combine(directory, relative);
        }
    }

    /// <summary>
    /// The device stand-in behind a pseudo-terminal at the given port, started with socat as
    /// stubs/start.sh does. Log holds every line it received ("&lt; line") and what it reported.
    /// </summary>
    internal sealed class DeviceStandIn : IDisposable
    {
        private readonly Process socat;
        private readonly StringBuilder log = new StringBuilder();
        public readonly string Port;

        public DeviceStandIn(string port, string options = "")
        {
            Port = port;
            string device = Ui.RepositoryFile("stubs/device/bin/Release/net48/device.exe");
            // socat creates a raw pseudo-terminal without echo that survives end of file, makes a
            // symlink to it at the port path, and runs the device program under mono with the
            // options appended.
            ProcessStartInfo start = new ProcessStartInfo("socat", "pty,raw,echo=0,ignoreeof,link=" + port + " \"EXEC:mono " + device + " " + options + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            socat = Process.Start(start);
            // ErrorDataReceived is raised on another thread, so every append to log, like every
            // read in Log, takes the lock.
            socat.ErrorDataReceived += (sender, args) => { lock (log) log.AppendLine(args.Data); };
            socat.BeginErrorReadLine();
            // Waits up to 10 seconds for socat's symlink to appear, so callers can use Port right
            // away.
            Ui.WaitFor(() => File.Exists(port), "the stand-in's port " + port, 10);
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public void Dispose()
        {
            // Killing socat tears down the pseudo-terminal; the symlink is deleted too in case
            // socat left it behind.
            socat.Kill();
            socat.WaitForExit();
            if (File.Exists(Port)) File.Delete(Port);
        }
    }
}
