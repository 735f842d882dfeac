/*
 * Debounces a burst of calls into one Triggered event, which fires once no Trigger call has come
 * for the given delay. The event hands over the non-null data collected during the burst. Disable
 * stops the timer but keeps the collected data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace CalvaVo.Utilities;

internal class DelayEventTimer
{
    private readonly DispatcherTimer _timer;
    private readonly TimeSpan _delay;
    private readonly List<object> _data = [];
    private DateTime _lastEventTime = DateTime.Now;
    public event EventHandler<DelayEventTimerArgs> Triggered;

    public DelayEventTimer(TimeSpan delay, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        _delay = delay;
        // The timer ticks at half the delay, so the event fires between delay and 1.5 × delay
        // after the last Trigger; with a 200 ms delay, ticks come every 100 ms.
        _timer = new DispatcherTimer(priority)
        {
            Interval = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * 0.5)
        };
        _timer.Tick += OnTimerTick;
    }

    public void Trigger(object data = null)
    {
        if (data != null)
        {
            _data.Add(data);
        }

        _lastEventTime = DateTime.Now;
        _timer.IsEnabled = true;
    }

    public void Disable()
    {
        _timer.IsEnabled = false;
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        if ((DateTime.Now - _lastEventTime) < _delay)
        {
            // event too fresh, just wait, do not process
            return;
        }

        DelayEventTimerArgs args = new DelayEventTimerArgs(_data);
        Triggered?.Invoke(this, args);

        // When a handler sets RepeatEvent, the data is kept and the timer stays on, so the next
        // tick fires again with the same data.
        if (!args.RepeatEvent)
        {
            _data.Clear();
        }

        _timer.IsEnabled = args.RepeatEvent;
    }
}
