/*
 * Keeps an in-memory application log capped at a fixed number of entries, recording the caller's
 * file, member and line through compiler-filled parameters. Entries are added and cleared only on
 * the application dispatcher thread. Calls from other threads are queued there at background
 * priority, so they appear later, in dispatch order. The static constructor wraps the store in a
 * read-only collection and a CollectionViewSource. That view's filter keeps only entries whose
 * MessageType bits overlap the current mask, and SetMessagesFilter swaps the mask and refreshes
 * the view.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace CalvaVo.Utilities
{
    /// <summary>
    /// One immutable log entry. Time is read when the entry is built, which for queued calls is
    /// when the dispatcher runs them. File keeps only the file name from the full caller path.
    /// </summary>
    internal class LogMessage
    {
        public DateTime Time { get; }
        public MessageType MessageType { get; }
        public string Message { get; }
        public string File { get; }
        public string Caller { get; }
        public int Line { get; }
        public string MetaData { get => $"{File}: {Caller} ({Line})"; }

        public LogMessage(MessageType type, string msg, string file, string caller, int line)
        {
            Time = DateTime.Now;
            MessageType = type;
            Message = msg;
            File = Path.GetFileName(file);
            Caller = caller;
            Line = line;
        }
    }

    internal static class Logger
    {
        /// <summary>
        /// Bit mask tested against each entry's MessageType value; the initial 0b111 passes any
        /// type whose value sets one of the three low bits.
        /// </summary>
        private static int _messageFilter = 0b111;
        private static readonly ObservableCollection<LogMessage> _messages = new ObservableCollection<LogMessage>();
        private static readonly int MAX_MESSAGES = 1000;

        public static ReadOnlyObservableCollection<LogMessage> Messages { get; }
        public static CollectionViewSource FilteredMessages { get; }

        public static void Log(MessageType type, string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string caller = "", [CallerLineNumber] int line = 0)
        {
            // When Application.Current is null, neither branch does anything, so the message is
            // dropped.
            if (Application.Current?.Dispatcher.CheckAccess() == true)
            {
                Console.WriteLine($"{type}: {msg} ({file}:{line})");
                _messages.Add(new LogMessage(type, msg, file, caller, line));
                // Removing index 0 drops the oldest entry, so the 1001st add evicts the first and
                // the count stays at 1000.
                if (_messages.Count > MAX_MESSAGES) { _messages.RemoveAt(0); }
            }
            else
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Console.WriteLine($"{type}: {msg} ({file}:{line})");
                    _messages.Add(new LogMessage(type, msg, file, caller, line));
                    if (_messages.Count > MAX_MESSAGES) { _messages.RemoveAt(0); }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        public static void Clear()
        {
            if (Application.Current?.Dispatcher.CheckAccess() == true)
            {
                _messages.Clear();
            }
            else
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    _messages.Clear();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        public static void SetMessagesFilter(int mask)
        {
            _messageFilter = mask;
            FilteredMessages.View.Refresh();
        }

        static Logger()
        {
            Messages = new ReadOnlyObservableCollection<LogMessage>(_messages);
            FilteredMessages = new CollectionViewSource() { Source = Messages };
            FilteredMessages.Filter += (s, e) =>
            {
                // The type value is ANDed with the mask, so a type whose value is 0 never passes,
                // whatever the mask.
                int type_mask = (int)((e.Item as LogMessage)!).MessageType;
                e.Accepted = (type_mask & _messageFilter) != 0;
            };
        }
    }
}
