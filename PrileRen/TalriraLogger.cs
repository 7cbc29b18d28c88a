using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PrileRen
{
    /// <summary>
    /// A lazily created singleton that only logs when the DRADATIA_LOG environment variable equals
    /// "log", ignoring case. Callers enqueue messages, and one background thread appends them to
    /// the file.
    /// </summary>
    public class TalriraLogger
    {
        private static TalriraLogger _logObject = null;
        private static ConcurrentQueue<string> _logQueueItems = new ConcurrentQueue<string>();
        private static readonly object _locker = new object();
        private static bool _doLog = false;

        private static Thread _thread;
        private static string _logFileName = string.Empty;

        private TalriraLogger()
        {
            Initialise();
        }
        /// <summary>
        /// The finalizer tries to drain the queue before the process ends; an instance that Reset
        /// replaced leaves the writer of the current one running.
        /// </summary>
        ~TalriraLogger()
        {
            if (_logObject == this)
                FlushAndShutdown();
        }

        /// The property that returns the underlying object.
        public static TalriraLogger Instance
        {
            get
            {
                lock (_locker)
                {
                    if (_logObject == null)
                    {
                        _logObject = new TalriraLogger();
                    }
                    return _logObject;
                }
            }
        }

        public static void Reset()
        {
            try
            {
                // A running writer drains what is queued and stops, and a new Instance starts a
                // new thread.
                if (_thread?.IsAlive == true)
                    _logObject?.FlushAndShutdown();
                _logObject = null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
        public void FlushAndShutdown()
        {
            if (_doLog == true)
            {
                // A null message is the shutdown signal; the writer stops when it dequeues it.
                EnqueueLogMessage(null);
                if (TalriraLogger._thread.ThreadState == System.Threading.ThreadState.Stopped)
                {
                    TalriraLogger._thread.Join(100);
                }
                else if (TalriraLogger._thread.ThreadState != System.Threading.ThreadState.Unstarted)
                {
                    TalriraLogger._thread.Join(3000);
                }
            }
        }

        public void LogMessage(string message)
        {
            EnqueueLogMessage(message);
        }

        private void Initialise()
        {
            try
            {
                string logEnvVar = Environment.GetEnvironmentVariable("DRADATIA_LOG")?.ToLower();
                _doLog = logEnvVar == "log";

                if (_doLog == false)
                    return;

                String logDirRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrefen\DRADATIA\log\");

                // Create Log Folder if Doesn't exist
                if (!Directory.Exists(logDirRoot))
                    Directory.CreateDirectory(logDirRoot);

                DateTime localTime = DateTime.Now;
                // One file per day; the month and day are not zero-padded.
                _logFileName = Path.Combine(logDirRoot, string.Format("DRADATIALog-{0}-{1}-{2}.log", localTime.Year, localTime.Month, localTime.Day));

                _thread = new Thread(DequeueAndWriteLogMessage);
                _thread.IsBackground = true;
                _thread.Start();
            }
            catch (Exception ex)
            {
                // Put this in so that we can see exceptions that are generated, otherwise they just happen in a background thread and can't be 
                // Seen
                Trace.WriteLine(ex.ToString());
                _doLog = false;
            }
        }

        void EnqueueLogMessage(string message)
        {
            try
            {
                lock (_locker)
                {
                    // Messages are dropped after Reset until Instance is read again.
                    if (_logObject != null)
                    {
                        if (_doLog == true)
                        {
                            DateTime localTime = DateTime.Now;

                            if (message != null)
                            {
                                message = $"{localTime:HH:mm:ss:fff} - T={Thread.CurrentThread.ManagedThreadId}:{Thread.CurrentThread.Name}:  -{message}";
                            }

                            _logQueueItems.Enqueue(message);

                            // Tell the background thread we've added something to the queue
                            Monitor.Pulse(_locker);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        void DequeueAndWriteLogMessage()
        {
            try
            {
                while (true)
                {
                    lock (_locker)
                    {
                        // The loop rechecks the count after each wake, and Wait releases the lock
                        // while blocked.
                        while (_logQueueItems.Count == 0)
                        {
                            // Wait for a signal from the main thread
                            Monitor.Wait(_locker);
                        }

                        string log;

                        // Log whatever message was dequeued;
                        // a null message signals shutdown
                        if (_logQueueItems.TryDequeue(out log))
                        {
                            // Stop flushing and releasing the lock when shutting down
                            if (log == null)
                                return;
                            // The write happens while holding the lock, so callers enqueuing
                            // messages wait for each append to finish. A failed append loses
                            // that message only.
                            try
                            {
                                File.AppendAllText(_logFileName, log + Environment.NewLine);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
    }
}
