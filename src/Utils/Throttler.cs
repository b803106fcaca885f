using System;

namespace LoginToCalmeRel.Utils
{
    public class Throttler
    {
        private DateTime _lastInvoke = DateTime.MinValue;


        /// <summary>
        /// Execute next action based on the interval. 
        /// Skip if throttled based on the interval.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="intervalMilliseconds"></param>
        public void Throttle(Action action, int intervalMilliseconds = 500)
        {
            var now = DateTime.Now;
            // Calls inside the interval are dropped, not queued; with the default 500, a call 300
            // ms after the last run is skipped.
            if ((now - _lastInvoke).TotalMilliseconds < intervalMilliseconds) return;
            // The timestamp is recorded before the action runs, so a throwing action still starts
            // a new interval.
            _lastInvoke = now;
            action.Invoke();
        }
    }
}
