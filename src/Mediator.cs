/*
 * Delivers named messages to callbacks so parts can talk through the shared Instance. Register and
 * Unregister edit a per-message handler list under a lock; Notify copies that list under the same
 * lock and calls the handlers outside it, so a handler may register or unregister without
 * deadlock, with the change taking effect from the next Notify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalvaVo
{
    /// <summary>
    /// Named messages between parts that don't know each other. A handler gets null for no
    /// argument, the argument itself for one, and the whole argument array for two or more.
    /// </summary>
    public class Mediator
    {
        public static Mediator Instance { get; } = new Mediator();

        private readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();

        public void Register(string message, Action<object> callback)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(message, out var list))
                    _handlers[message] = list = new List<Action<object>>();
                list.Add(callback);
            }
        }

        public void Unregister(string message, Action<object> callback)
        {
            lock (_handlers)
            {
                // List.Remove drops only the first matching entry, so a callback registered twice
                // needs two Unregister calls.
                if (_handlers.TryGetValue(message, out var list))
                    list.Remove(callback);
            }
        }

        public void Notify(string message, params object[] args)
        {
            Action<object>[] handlers;
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(message, out var list))
                    return;
                handlers = list.ToArray();
            }

            // Passing a lone null binds to args itself, which also gives a null payload.
            object payload = args == null || args.Length == 0 ? null : args.Length == 1 ? args[0] : args;
            foreach (var handler in handlers)
                handler(payload);
        }

        public Task NotifyAsync(string message, params object[] args)
        {
            // Handlers run on a thread-pool thread; a handler that throws skips the remaining
            // handlers and faults the returned task.
            return Task.Run(() => Notify(message, args));
        }
    }
}
