/*
 * Fires first at the configured time of day and then every period, each time with the current date
 * and time. Start creates the timer. Pause halts it and records when. Continue reschedules the
 * next tick one period after that pause time, or right away if that moment has already passed.
 * Stop disposes the timer. Pause and Continue require Start to have been called and Stop not yet.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dorvetra.IntegrationAgent.Extensibility;


namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    public class TimerTrigger : ITriggerInstance
    {
        private TimerCallback _timerCallback;
        private Timer _timer;
        private string _configId;
        private string _triggerId;
        private TimeSpan _period;
        private TimeSpan _dueTime;
        private DateTime? _paused;        
        private bool _isActive;



        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
                               IConfigSettings config)
        {
            this._configId = configId;
            this._triggerId = triggerId;

            // Without a period it stays zero, and the timer then fires only once.
            if (settings.ContainsKey("period")) _period = TimeSpan.Parse(settings["period"]);
            if (settings.ContainsKey("duetime"))
            {
                // Example: for duetime "06:00" at 14:30, today's 06:00 has passed, so the first
                // tick is tomorrow at 06:00, 15.5 hours away. At 05:00 it is 1 hour away. With no
                // duetime the first tick comes as soon as Start runs.
                var timeOfDay = TimeSpan.Parse(settings["duetime"]);
                var now = DateTime.Now;
                var today = now.Date;
                var date = ((today + timeOfDay < now) ? today.AddDays(1) + timeOfDay : today + timeOfDay);
                _dueTime = date - now;
            }
            this._timerCallback = new TimerCallback(Callback);
            this._isActive = false;
        }


        public event EventHandler<TriggerEventArgs> Fired;


        /// <summary>
        /// False before Start and after Stop, because both leave the timer null.
        /// </summary>
        public bool IsActive { get { return (this._isActive && this._timer != null); } }
        
        
        public bool Start()
        {
            this._timer = new Timer(this._timerCallback, null, this._dueTime, this._period);
            this._isActive = true;
            return this._isActive;
        }
        
        
        public void Pause()
        {
            _paused = DateTime.Now;
            // Both Infinite values stop the timer without disposing it, so Continue can restart it.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _isActive = false;
        }
        
        
        public void Continue()
        {
            var current = DateTime.Now;
            var dueTime = _period;
            // Example: with a 1 hour period, paused at 10:00 and continued at 10:20, the next tick
            // comes in 40 minutes. Continued at 11:30, dueTime is minus 30 minutes, so the check
            // below fires at once.
            if (_paused != null)
                dueTime = _paused.Value + _period - current;

            _paused = null;
            // Without a period the timer has fired its one time and is not rescheduled.
            if (_period == TimeSpan.Zero)
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            else if (current + dueTime < current)
                _timer.Change(TimeSpan.Zero, _period);
            else
                _timer.Change(dueTime, _period);

            this._isActive = true;
        }
        
        
        public bool Fire(IDictionary<string, string> data)
        {
            if (IsActive && Fired != null)
            {
                TriggerEventArgs e = new TriggerEventArgs()
                {
                    ConfigId = this._configId,
                    TriggerId = this._triggerId,
                    Data = data
                };
                Fired(this, e);
                
                return true;
            }            
            else return false;
        }
        
        
        public void Stop()
        {
            this._timer.Dispose();
            this._timer = null;
            this._isActive = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread, and the date is formatted with the current culture.
        /// </summary>
        private void Callback(object state)
        {
            var dataRows = new Dictionary<string, string>
                {
                    { "Date", DateTime.Now.ToString() }
                };

            Fire(dataRows);
        }
    }
}
