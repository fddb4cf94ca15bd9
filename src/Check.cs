/*
 * Assertions that stop the program on a broken assumption: a false condition, or code running on
 * the wrong side of the main (UI) thread, the thread of the application's Dispatcher.
 */
using System;

namespace Desktop
{
    static class Check
    {
        public static void True(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Check failed");
            }
        }

        public static void MainThread()
        {
            True(ApplicationController.Instance.Dispatcher.CheckAccess());
        }

        public static void NotMainThread()
        {
            True(!ApplicationController.Instance.Dispatcher.CheckAccess());
        }
    }
}
