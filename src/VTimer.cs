/*
 * Creates WPF DispatcherTimers that store the caller's callback in Tag; a shared Tick handler
 * casts Tag back and invokes it with the timer itself, so the callback can stop or inspect its own
 * timer. Repeating timers run until stopped, while one-shot timers stop after their first tick.
 * Timers created through the named overload are also kept in a static dictionary so Stop(name) can
 * halt every timer registered under that name. Each timer uses the creating thread's Dispatcher,
 * so ticks run on that thread.
 */
using System.Windows.Threading;

namespace ZalveLix
{
    public class VTimer
    {
        public static DispatcherTimer Timer(TimeSpan ts, Action<DispatcherTimer> action)
        {
            return StartCloseTimer(ts, action);
        }

        /// <summary>
        /// Milliseconds go through TimeSpan.FromMilliseconds, so 1500 means a 1.5-second interval.
        /// </summary>
        public static DispatcherTimer Timer(double ms, Action<DispatcherTimer> action)
        {
            return StartCloseTimer(ms, action);
        }

        /// <summary>
        /// 单次触发的超时计时器（Tick 一次后自动 Stop）
        /// </summary>
        public static DispatcherTimer Timerout(double ms, Action<DispatcherTimer> action)
        {
            return StartOneShotTimer(ms, action);
        }

        public static DispatcherTimer Timerout(TimeSpan ts, Action<DispatcherTimer> action)
        {
            return StartOneShotTimer(ts, action);
        }

        private static DispatcherTimer StartCloseTimer(TimeSpan ts, Action<DispatcherTimer> action)
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer
            {
                Tag = action,
                Interval = ts
            };
            dispatcherTimer.Tick += new EventHandler(TimerTick);
            // Started before returning, so the caller receives an already running timer.
            dispatcherTimer.Start();

            return dispatcherTimer;
        }

        private static DispatcherTimer StartCloseTimer(double milliseconds, Action<DispatcherTimer> action)
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer
            {
                Tag = action,
                Interval = TimeSpan.FromMilliseconds(milliseconds)
            };
            dispatcherTimer.Tick += new EventHandler(TimerTick);
            dispatcherTimer.Start();
            return dispatcherTimer;
        }

        private static DispatcherTimer StartOneShotTimer(double milliseconds, Action<DispatcherTimer> action)
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer
            {
                Tag = action,
                Interval = TimeSpan.FromMilliseconds(milliseconds)
            };
            dispatcherTimer.Tick += new EventHandler(OneShotTimerTick);
            dispatcherTimer.Start();

            return dispatcherTimer;
        }

        private static DispatcherTimer StartOneShotTimer(TimeSpan ts, Action<DispatcherTimer> action)
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer
            {
                Tag = action,
                Interval = ts
            };
            dispatcherTimer.Tick += new EventHandler(OneShotTimerTick);
            dispatcherTimer.Start();

            return dispatcherTimer;
        }

        internal static void TimerTick(object? sender, EventArgs e)
        {
            // Tag must still hold an Action of DispatcherTimer; replacing it makes the cast throw
            // on the next tick.
            DispatcherTimer dispatcherTimer = (DispatcherTimer)sender!;
            ((Action<DispatcherTimer>)dispatcherTimer.Tag).Invoke(dispatcherTimer);
        }
        private static void OneShotTimerTick(object? sender, EventArgs e)
        {
            DispatcherTimer dispatcherTimer = (DispatcherTimer)sender!;
            ((Action<DispatcherTimer>)dispatcherTimer.Tag).Invoke(dispatcherTimer);
            // Stop runs after the callback returns, so even if the callback calls Start again, the
            // timer still ends here.
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// Maps a caller-chosen name to every repeating timer started under it; entries leave only
        /// through Stop(name).
        /// </summary>
        private static Dictionary<string, List<DispatcherTimer>> timers = new Dictionary<string, List<DispatcherTimer>>();
        public static DispatcherTimer Timer(string name, double ms, Action<DispatcherTimer> action)
        {
            DispatcherTimer timer = StartCloseTimer(ms, action);
            // Reusing a name appends to its list rather than replacing the earlier timers.
            if (timers.ContainsKey(name))
            {
                timers[name].Add(timer);
            }
            else
            {
                timers.Add(name, new List<DispatcherTimer>() { timer });
            }
            return timer;
        }

        public static void Stop(string name)
        {
            if (timers.ContainsKey(name))
            {
                foreach (var item in timers[name])
                {
                    item.Stop();
                }
                // Stopping and removing together mean a second Stop with the same name does
                // nothing; an unknown name is ignored.
                timers.Remove(name);
            }
        }
    }
}
