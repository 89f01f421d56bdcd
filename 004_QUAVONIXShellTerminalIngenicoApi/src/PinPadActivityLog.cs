/*
 * Lets any thread queue log text while a background thread appends it to a file, one timestamped
 * entry per message. Logging is on only when the PINPADS_EVENT_LOG app setting is "TRUE".
 * Otherwise the constructor creates neither the queue nor the thread, and every WriteToEventLog
 * call returns at once. Callers enqueue under a lock on the queue; about every 100 ms the consumer
 * peeks at the head, writes it and only then dequeues it. Close clears the flag, joins the thread
 * and flushes whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QUAVONIX.Shell.Terminal.IngenicoApi
{
    public class PinPadActivityLog : IDisposable
    {
        private readonly Queue<string> _logQueue;
        private Thread _queueThread;
        private string _logFileName = string.Empty;
        /// <summary>
        /// Three states: -1 means the setting has not been read yet, 0 means off and 1 means on.
        /// Close stores 0, which both stops the consumer loop and makes later writes return early.
        /// </summary>
        private short _writePinPadOperationLog = -1;
        /// <summary>
        /// Static, so only the first message logged in the process, across all instances, gets the
        /// "The First Run" marker.
        /// </summary>
        private static bool _theFirstRun = true;
        private static readonly object FileLock = new object();

        public PinPadActivityLog()
        {
            if (!WritePinPadOperationLog)
                return;
            try
            {
                _logQueue = new Queue<string>();
                _queueThread = new Thread(QueueChecker)
                               {
                                   IsBackground = true,
                                   CurrentCulture = Thread.CurrentThread.CurrentCulture,
                                   CurrentUICulture =  Thread.CurrentThread.CurrentUICulture
                               };
                _queueThread.Start();
            }
            catch
            {
                // If creating or starting the thread fails, Close turns logging off for this
                // instance and writes out anything already queued.
                Close();
            }
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        private string LogFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_logFileName))
                {
                    // Read once and cached. A null or empty setting falls back to Pinpad.log in a
                    // subfolder of the user's Personal folder.
                    _logFileName = GetAppSetting("PINPADS_EVENT_FILENAME");
                    if (string.IsNullOrEmpty(_logFileName))
                        _logFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"QUAVONIXSoft\Pinpad.log");
                }
                return _logFileName;
            }
        }

        private string GetAppSetting(string name)
        {
            try
            {
                return ConfigurationManager.AppSettings[name];
            }
            catch 
            {
                // A configuration read failure gives an empty string. LogFileName treats that as
                // unset and WritePinPadOperationLog treats it as off.
                return string.Empty;
            }
        }

        private bool WritePinPadOperationLog
        {
            get
            {
                if (_writePinPadOperationLog == -1)
                {
                    _writePinPadOperationLog = 0;
                    var param = GetAppSetting("PINPADS_EVENT_LOG");
                    // The comparison ignores case, so "true" also turns logging on, while any
                    // other value or a missing key leaves it off. The result is cached, so later
                    // configuration changes do not affect this instance.
                    if ((param != null) && (param.ToUpperInvariant() == "TRUE"))
                        _writePinPadOperationLog = 1;
                }
                return _writePinPadOperationLog == 1;
            }
        }

        ~PinPadActivityLog()
        {
            Close();
        }

        public void Close()
        {
            // The shutdown message is queued before the flag is cleared, because WriteToEventLog
            // drops text once logging is off.
            WriteToEventLog("Logger is shutting down!");

            // Logging is turned off, so the consumer leaves its loop; once it has, what it left in
            // the queue is written here, the shutdown message last.
            _writePinPadOperationLog = 0;
            if (_queueThread != null)
            {
                // Join has no timeout. The consumer sees the cleared flag after its current sleep
                // and any write in progress.
                if (_queueThread.IsAlive)
                    _queueThread.Join();
                _queueThread = null;
            }
            if (_logQueue != null)
                lock (_logQueue)
                {
                    try
                    {
                        while (_logQueue.Count != 0)
                            WriteToFile(_logQueue.Dequeue());
                    }
                    catch
                    {
                        // A failed write during the flush drops the rest of the queue instead of
                        // retrying it.
                        _logQueue.Clear();
                    }
                }
        }
        public void WriteToEventLog(string text)
        {
            WriteToEventLog(text, true);
        }

        public void WriteToEventLog(string text, bool addStack)
        {
            if (!WritePinPadOperationLog || _logQueue == null)
                return;

            if (_theFirstRun)
            {
                text += "\n The First Run";
                _theFirstRun = false;
            }

            if (addStack)
            {
                text += "\n---------------------------------------------";
                text = text + "\n" + GetStack();
            }

            lock (_logQueue)
                _logQueue.Enqueue(text);
        }

        private static string GetStack()
        {
            var stacktrace = new StackTrace(1).ToString();
            // Longer traces are cut to 900 characters starting at index 1, so the first character
            // is dropped as well.
            if (stacktrace.Length > 900)
                stacktrace = stacktrace.Substring(1, 900);
            return stacktrace;
        }

        private void QueueChecker()
        {
            // The loop runs while the setting stays on. It stops only through Close, which turns
            // the setting off.
            while (WritePinPadOperationLog)
            {
                Thread.Sleep(100);
                string data = null;
                lock (_logQueue)
                    if (_logQueue.Count != 0)
                        data = _logQueue.Peek();
                if (data != null)
                {
                    // Peek comes before Dequeue, so a failed write leaves the message in the queue
                    // for the next pass.
                    try
                    {
                        WriteToFile(data);
                    }
                    catch
                    {
                        // The same message stays at the head and is retried after the next sleep,
                        // so later messages wait behind one that keeps failing.
                        continue;
                    }
                    lock (_logQueue)
                        _logQueue.Dequeue();
                }
            }
        }

        private void WriteToFile(string text)
        {
            // The lock is static, so writes from every instance, and from Close's flush, never
            // interleave within the file.
            lock(FileLock)
            {
                FileStream fs = null;
                StreamWriter sw = null;
                try
                {
                    // check dir for existence...
                    var dir = Path.GetDirectoryName(LogFileName);
                    if ((dir != null) && (!Directory.Exists(dir)))
                        Directory.CreateDirectory(dir);
                    // Each entry opens the file, writes a blank line, a separator, the local time
                    // and the text, and then closes it again.
                    if (!File.Exists(LogFileName))
                        fs = File.Create(LogFileName);
                    else
                        fs = File.Open(LogFileName, FileMode.Append, FileAccess.Write);
                    sw = new StreamWriter(fs);
                    sw.WriteLine();
                    sw.WriteLine(@"=============================================");
                    sw.WriteLine("Current date/time: " + DateTime.Now);
                    sw.WriteLine(@"---------------------------------------------");
                    sw.WriteLine(text);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                        sw.Dispose();
                    }
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
        }

    }
}
