/*
 * Lets the UI tests act on the Xamarin.Forms stub's single UI thread and read what the app
 * printed. A module initializer runs before any test: it points the simulated units at
 * test-units.json and sends all Console output into Log, so tests can check the adapter's "[ble]"
 * lines with Log.Has. Run and WaitFor move work onto the UI thread and block until it finishes.
 * Tree and Find walk a page's elements to reach a control by its AutomationId. Tests run one at a
 * time because they share this thread, the log and the simulated units.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace A10TXRemote.Tests
{
    // Acts as the user and the platform would: on the UI thread, and reads what the console shows.
    static class Ui
    {
        public static readonly ConsoleLog Log = new ConsoleLog();

        [ModuleInitializer]
        internal static void Init()
        {
            // Must be set before anything reads SimulatedUnit.All, which loads the file only once
            // and reads this variable only when no path is given.
            Environment.SetEnvironmentVariable("A10TX_UNITS", Path.Combine(AppContext.BaseDirectory, "test-units.json"));
            Console.SetOut(Log);
            ThreadPool.SetMinThreads(32, 32); // TxUnit waits for each readback on a pool thread
        }

        public static T Run<T>(Func<T> func)
        {
            // On the UI thread, posting the function and then blocking would wait on itself
            // forever, so the function runs inline instead.
            if (Thread.CurrentThread.Name == "UI")
                return func();
            var done = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            // GetResult rethrows the function's own exception rather than an AggregateException.
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });

        public static void WaitFor(Func<bool> condition, string what, double seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static IEnumerable<Element> Tree(object node)
        {
            if (node is Element element)
                yield return element;
            IEnumerable<object> children = node switch
            {
                ContentPage page => new object[] { page.Content },
                ScrollView scroll => new object[] { scroll.Content },
                StackLayout stack => stack.Children,
                ViewCell cell => new object[] { cell.View },
                _ => new object[0],
            };
            foreach (var child in children.Where(c => c != null).SelectMany(Tree))
                yield return child;
        }

        public static T Find<T>(object root, string automationId) where T : Element =>
            Tree(root).OfType<T>().Single(e => e.AutomationId == automationId);
    }

    class ConsoleLog : TextWriter
    {
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        readonly StringBuilder line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// TextWriter's string and line writes fall back to Write(char). Only complete lines reach
        /// the queue, so text after the last newline stays invisible to Has.
        /// </summary>
        public override void Write(char value)
        {
            lock (line)
            {
                if (value != '\n')
                    line.Append(value);
                else
                {
                    lines.Enqueue(line.ToString().TrimEnd('\r'));
                    line.Clear();
                }
            }
        }

        public bool Has(string text) => lines.Any(l => l.Contains(text));

        public void Clear() => lines.Clear();
    }
}
