/*
 * Messages from all threads go to one append-only file behind a lock. Error, Info and Debug differ
 * only in the level letter. If the file cannot be opened, every call silently does nothing.
 */
using System;
using System.IO;
using System.Threading;

namespace CoffeeShare.Common
{
    /// <summary>
    /// Process-wide log: one timestamped line per call in %LocalAppData%\MateTrans\MateTrans.log.
    /// It configures itself on first use and never throws.
    /// </summary>
    public sealed class Logger
    {
        public static readonly Logger Instance = new Logger();

        private StreamWriter mWriter;

        private Logger()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MateTrans");
                Directory.CreateDirectory(dir);
                // FileShare.ReadWrite lets other handles open the log while it is in use.
                // AutoFlush writes each line out right away, so lines are not lost when the
                // process stops.
                mWriter = new StreamWriter(new FileStream(Path.Combine(dir, "MateTrans.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
            catch (Exception)
            {
                // A null writer makes Write a no-op, because of the null-conditional call there.
                mWriter = null;
            }
        }

        public void Error(string tag, string msg) { Write("E", tag, msg); }

        public void Info(string tag, string msg) { Write("I", tag, msg); }

        public void Debug(string tag, string msg) { Write("D", tag, msg); }

        private void Write(string level, string tag, string msg)
        {
            // The lock keeps lines from different threads whole and in order.
            lock (this)
            {
                try
                {
                    // Each line holds the local time to the millisecond, a level letter, the
                    // managed thread id in brackets, the tag and the message.
                    mWriter?.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, tag, msg);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
