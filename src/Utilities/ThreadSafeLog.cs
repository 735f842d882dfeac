using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CalvaVo.Utilities
{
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
            if (!isStopping)
            {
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
            if (!isStopping)
            {
                logQueue.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            }
        }

        public void Stop()
        {
            isStopping = true; // Set the flag to stop logging
            logQueue.CompleteAdding(); // Mark the queue to signal the background task to stop
            logTask.Wait(); // Block until the background task completes
        }

        private void ProcessLogQueue()
        {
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
            }
        }
    }

    public class ConsoleLoggerWriter : TextWriter
    {
        private readonly ThreadSafeLogger logger;

        public ConsoleLoggerWriter(ThreadSafeLogger logger)
        {
            this.logger = logger;
        }

        public override void Write(char value)
        {
            logger.Log(value.ToString());
        }

        public override void Write(string value)
        {
            logger.Log(value);
        }

        public override void WriteLine(string value)
        {
            logger.Log(value);
        }

        public override Encoding Encoding => Encoding.UTF8;
    }

}
