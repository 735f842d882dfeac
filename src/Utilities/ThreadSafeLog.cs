using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CalvaVo.Utilities
{
    /// <summary>
    /// Writes timestamped lines to a file from one background task. Callers only enqueue.
    /// </summary>
    public class ThreadSafeLogger
    {
        // Store the log file path for external access
        private readonly string logFilePath;

        // Property to get the log file path
        public string LogFilePath => logFilePath;

        private readonly BlockingCollection<string> logQueue = new BlockingCollection<string>();
        private readonly Task logTask;
        private bool isStopping = false;

        public void LogMessageFromCpp(string message)
        {
            // Shares the lock with Stop so no Add can follow CompleteAdding, which would throw.
            lock (logQueue)
            {
                // The timestamp is taken at enqueue time with millisecond precision, not when the
                // line is written.
                if (!isStopping)
                    logQueue.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            }
        }

        public ThreadSafeLogger(string logFilePath)
        {
            this.logFilePath = logFilePath;
            // Start a background task to process the log queue
            logTask = Task.Run(() => ProcessLogQueue());
        }

        public void Log(string message)
        {
            lock (logQueue)
            {
                if (!isStopping)
                    logQueue.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            }
        }

        public void Stop()
        {
            // Under the lock, so no Log call sits between its flag check and its Add
            lock (logQueue)
            {
                isStopping = true; // Set the flag to stop logging
                logQueue.CompleteAdding(); // Mark the queue to signal the background task to stop
            }
            // Returns only after every line queued before Stop has been written.
            logTask.Wait(); // Block until the background task completes
        }

        private void ProcessLogQueue()
        {
            // Append keeps earlier content. FileShare.ReadWrite lets others open the file while it
            // is held.
            try
            {
                using StreamWriter writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                foreach (var log in logQueue.GetConsumingEnumerable())
                {
                    writer.WriteLine(log);
                    writer.Flush(); // Ensure each entry reaches the file
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to process log queue: {ex.Message}");
                isStopping = true; // Nothing takes from the queue any more, so stop filling it
            }
        }
    }

    /// <summary>
    /// Redirects console output into a ThreadSafeLogger, one log entry per line.
    /// </summary>
    public class ConsoleLoggerWriter : TextWriter
    {
        private readonly ThreadSafeLogger logger;
        private readonly StringBuilder line = new StringBuilder();

        public ConsoleLoggerWriter(ThreadSafeLogger logger)
        {
            this.logger = logger;
        }

        // Single characters (a bare newline, a char array) gather into one line until a newline.
        public override void Write(char value)
        {
            // Only '\n' ends a line. A trailing '\r' is trimmed, so "\r\n" and "\n" give the same
            // text.
            if (value == '\n')
            {
                logger.Log(line.ToString().TrimEnd('\r'));
                line.Clear();
            }
            else
                line.Append(value);
        }

        public override void Write(string value)
        {
            // Logged at once as its own entry, separate from any characters still buffered.
            logger.Log(value);
        }

        /// <summary>
        /// No newline is appended; each log entry is already its own line.
        /// </summary>
        public override void WriteLine(string value)
        {
            logger.Log(value);
        }

        public override Encoding Encoding => Encoding.UTF8;
    }

}
