/*
 * Provides one shared logger. Info and Error format a line carrying the date, time, tag, thread id
 * and level and pass it to DbgPrint, while Debug ignores its arguments. WriteToFile opens a file
 * writer on demand under LocalApplicationData and starts a new file once the old one reaches the
 * size limit. Stop or Dispose release the writer so that the next write opens it again.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ContralChannelLibrary
{
    class Log : IDisposable
    {
        public enum LogLevel
        {
            Min = 0,
            Debug,
            Verbose,
            Info,
            Warning,
            Error
        };

        private TextWriterTraceListener mWriter;
        /// <summary>
        /// Created on the first Instance call and returned on every later call.
        /// </summary>
        private static Log mInstance;


        private const String LOG_FILE_NAME = "netshare.log";
        /// <summary>
        /// 0x300000 bytes is 3,145,728, the 3 MB noted beside it.
        /// </summary>
        private const long FILE_SIZE_LIMIT = 0x300000;//3M

        public static Log Instance()
        {
            if (mInstance == null)
                mInstance = new Log();
            return mInstance;
        }

        private Log()
        {
        }

        /// <summary>
        /// Builds the path LocalApplicationData\MateTrans\Log\netshare.log and deletes an existing
        /// file that has reached the limit, so the listener starts a new one. Any failure leaves
        /// mWriter null, and WriteToFile tries again on its next call.
        /// </summary>
        private void Init()
        {
            try
            {
                //create log file
                String s = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create
                        );
                s += "\\MateTrans\\Log";
                Directory.CreateDirectory(s);
                s += "\\" + LOG_FILE_NAME;
                if (File.Exists(s))
                {//delete if log file size over the limit
                    FileInfo fi = new FileInfo(s);
                    if (fi.Length >= FILE_SIZE_LIMIT)
                        fi.Delete();
                }
                mWriter = new TextWriterTraceListener(s, "BT_LOG");
                // This line goes through Print, not WriteToFile, so it does not reenter Init.
                Log.Instance().Info("Log:Init", "----NetShare Log Start");
            }
            catch (Exception)
            {
                mWriter = null;
            }
        }

        /// <summary>
        /// Flushes before disposing. Clearing mWriter lets WriteToFile reopen the file later.
        /// </summary>
        public void Stop()
        {
            if (null != mWriter)
            {
                mWriter.Flush();
                mWriter.Dispose();
                mWriter = null;
            }
        }

        /// <summary>
        /// Opens the writer on demand and flushes after each line. The lock serializes writers, and
        /// failures are swallowed so logging never throws to callers.
        /// </summary>
        private void WriteToFile(LogLevel level, String line)
        {
            try
            {
                lock (this)
                {
                    if (mWriter == null)
                        Init();
                    if (mWriter != null)
                    {
                        mWriter.WriteLine(line);
                        mWriter.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Produces [yy/MM/dd] [HH:mm:ss.fff] [tag] (thread id) [Level]: msg. DateTime.Now is read
        /// separately for the date and for the time.
        /// </summary>
        private void Print(LogLevel level, String tag, String msg)
        {
            // -- date time tag level thread -- text
            string date = DateTime.Now.ToString("yy/MM/dd");
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            int tid = Environment.CurrentManagedThreadId;
            string line = String.Format("[{0}] [{1}] [{2}] ({3}) [{4}]: {5}", date, time, tag, tid, level.ToString(), msg);
            DbgPrint(line);
        }

        public void Debug(String tag, String msg)
        {
        }

        public void Info(String tag, String msg)
        {
            Print(LogLevel.Info, tag, msg);
        }

        public void Error(String tag, String msg)
        {
            Print(LogLevel.Error, tag, msg);
        }

        /// <summary>
        /// Writes the message and the stack trace as two separate lines with the same tag.
        /// </summary>
        public void Error(String tag, Exception ex)
        {
            Print(LogLevel.Error, tag, ex.Message);
            Print(LogLevel.Error, tag, ex.StackTrace);
        }

        private void DbgPrint(String s)
        {
        }

        public void Dispose()
        {
            try
            {
                if (mWriter != null)
                {
                    mWriter.Dispose();
                    mWriter = null;
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
