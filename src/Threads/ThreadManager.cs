using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Alsaren.DataManager.Threads
{
    /// <summary>
    /// Starts and joins the library's worker threads. They are background threads, so a worker
    /// left running does not keep the process alive.
    /// </summary>
    public static class ThreadManager
    {
        public static Thread Create(string name, Func<object, uint> threadProc, int index)
        {
            return Create(string.Format("{0}-{1}", name, index), threadProc, index, ThreadPriority.Normal);
        }

        public static Thread Create(string name, Func<object, uint> threadProc, object argument, ThreadPriority priority)
        {
            Thread thread = new Thread(() => threadProc(argument))
            {
                Name = name,
                IsBackground = true,
                Priority = priority
            };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Waits until the thread ends or the timeout (in ms, -1 for ever) passes.
        /// </summary>
        public static void WaitFor(Thread thread, int timeout)
        {
            if (thread != null && thread != Thread.CurrentThread) thread.Join(timeout);
        }

        /// <summary>
        /// The operating system's id of the calling thread.
        /// </summary>
        public static int GetCurrentThreadNativeId()
        {
            if (OperatingSystem.IsLinux()) return gettid();
            if (OperatingSystem.IsWindows()) return GetCurrentThreadId();
            return Environment.CurrentManagedThreadId;
        }

        [DllImport("libc", EntryPoint = "gettid")]
        private static extern int gettid();

        [DllImport("kernel32")]
        private static extern int GetCurrentThreadId();
    }
}
