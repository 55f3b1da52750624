/*
 * Runs the firing loop on one background thread that Start creates. Pause, Continue and Stop only
 * flip volatile flags that the loop polls, so they return at once and take effect at its next
 * check. Each pass sleeps for the interval, waits in 50 ms steps while paused, then calls Fire
 * with the pass number. Fire raises Fired only while the trigger is active and has a handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dorvetra.IntegrationAgent.Extensibility;

namespace ExamplePlugin
{
    /// <summary>
    /// A plug-in trigger: &lt;trigger type="ExamplePlugin.CountTrigger,ExamplePlugin"&gt; fires `times`
    /// times (1 unless set), `interval_ms` apart (1000 unless set); its tasks read the count as
    /// $triggerid.Count$.
    /// </summary>
    public class CountTrigger : ITriggerInstance
    {
        private string _configId;
        private string _triggerId;
        private int _times = 1;
        private int _interval = 1000;
        private Thread _thread;
        private volatile bool _paused;
        private volatile bool _stopped;

        public bool IsActive => _thread != null && !_paused && !_stopped;

        public event EventHandler<TriggerEventArgs> Fired;

        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings, IConfigSettings configSettings)
        {
            _configId = configId;
            _triggerId = triggerId;
            // A key that is missing keeps the default, while text that is not a whole number makes
            // int.Parse throw during Initialize.
            if (settings.TryGetValue("times", out var times))
                _times = int.Parse(times);
            if (settings.TryGetValue("interval_ms", out var interval))
                _interval = int.Parse(interval);
        }

        public bool Start()
        {
            // As a background thread, the loop does not keep the process alive after the agent's
            // foreground threads end.
            _thread = new Thread(() =>
            {
                // The count starts at 1, so with times = 3 the tasks see Count 1, 2 and 3. Stop
                // ends the loop at the next check, but a sleep that is already under way runs to
                // its end.
                for (int count = 1; count <= _times && !_stopped; count++)
                {
                    Thread.Sleep(_interval);
                    // If Stop comes during a pause, the wait ends and the Fire that follows
                    // returns false without raising, because IsActive is then false.
                    while (_paused && !_stopped)
                        Thread.Sleep(50);
                    Fire(new Dictionary<string, string> { { "Count", count.ToString() } });
                }
            }) { IsBackground = true };
            _thread.Start();
            return true;
        }

        public void Pause()
        {
            _paused = true;
        }

        public void Continue()
        {
            _paused = false;
        }

        public bool Fire(IDictionary<string, string> data)
        {
            // A call from outside before Start, while paused or after Stop raises nothing and
            // returns false.
            if (!IsActive || Fired == null)
                return false;
            var e = new TriggerEventArgs { ConfigId = _configId, TriggerId = _triggerId, Data = data ?? new Dictionary<string, string>() };
            Fired(this, e);
            // A handler that sets Cancel makes Fire return false. The loop ignores this value and
            // goes on counting.
            return !e.Cancel;
        }

        public void Stop()
        {
            _stopped = true;
        }
    }
}
