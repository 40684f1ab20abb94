// Stand-in for Xamarin.Forms' Device and Forms: one UI thread (a queue served by one thread, which is also its
// SynchronizationContext) and the platform start that the Android activity would do.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Device
    {
        static readonly UiContext ui = new UiContext();

        public static void BeginInvokeOnMainThread(Action action)
        {
            ui.Post(_ => action(), null);
        }

        public static T OnPlatform<T>(T iOS, T Android, T WinPhone)
        {
            return Android;
        }

        sealed class UiContext : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue =
                new BlockingCollection<(SendOrPostCallback, object)>();

            public UiContext()
            {
                new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (var (callback, state) in queue.GetConsumingEnumerable())
                    {
                        try { callback(state); }
                        catch (Exception e) { Console.WriteLine("[ui] unhandled: " + e); }
                    }
                }) { IsBackground = true, Name = "UI" }.Start();
            }

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static class Forms
    {
        public static void Init()
        {
        }

        // What the platform's activity does with the app: shows its MainPage.
        public static void LoadApplication(Application application)
        {
            application.MainPage.SendAppearing();
        }
    }
}
