// The program's main thread for the tests: one STA thread that makes ApplicationController.Instance
// (so its Dispatcher is this thread's) and runs a Windows Forms message loop.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Desktop.Tests
{
    static class Ui
    {
        static Control Loop;

        // Before any test: ApplicationController.Instance, and so its Dispatcher, must be made on
        // this thread, whatever the test touches first.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            // Mono closes its network-change socket when the last handler goes, and closes the
            // same descriptor again later, by then some other file's (the settings' file, as
            // seen). Each Syncer adds and removes a handler; one kept here keeps the socket open.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (sender, e) => { };
            Loop = Start();
        }

        static Control Start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                var unused = ApplicationController.Instance;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return control;
        }

        public static T Run<T>(Func<T> action)
        {
            return (T)Loop.Invoke(action);
        }

        public static void Run(Action action)
        {
            Loop.Invoke(action);
        }

        // Runs show on the main thread, then answers the modal dialog with this title once it
        // shows. Its modal loop runs on the main thread, where a timer's ticks still arrive.
        public static void Answer(string title, Action<Form> answer, Action show)
        {
            var answered = false;
            var timer = Run(() =>
            {
                var ticks = new System.Windows.Forms.Timer { Interval = 20 };
                ticks.Tick += (sender, e) =>
                {
                    var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Modal && f.Text == title);
                    if (dialog != null)
                    {
                        ticks.Stop();
                        answer(dialog);
                        answered = true;
                    }
                };
                ticks.Start();
                show();
                return ticks;
            });
            try
            {
                WaitFor(() => answered);
            }
            finally
            {
                Run(() => timer.Dispose());
            }
        }

        // Waits on the test thread, letting the loop run, until the condition holds.
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < deadline, "Timed out");
                Thread.Sleep(20);
            }
        }
    }
}
