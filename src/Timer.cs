using System;


namespace Qualevex.Utilities
{
    /// <summary>
    /// Timer class provides utilties to be able to 
    /// measure elapsed time and suspend and start 
    /// time elapsing as needed.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Whether timer hast been Started already
        /// </summary>
        private bool _running;

        /// <summary>
        /// The time it was last Start.
        /// </summary>
        private DateTime Start_T;

        /// <summary>
        /// Accumulated elapsed time
        /// </summary>
        private double _accum;

        /// <summary>
        /// Construct and set start T.
        /// </summary>
        public Timer()
        {
            Reset();
        }

        /// <summary>
        /// Reset the start time.
        /// Will set start point for future
        /// elapsed calculations.
        /// </summary>
        public void Reset()
        {
            // This only moves the start point. Accumulated time and the running flag stay as they
            // are. While running, time since the previous Start is dropped; while stopped it has
            // no effect, because Start sets the point again.
            Start_T = DateTime.Now;
        }

        /// <summary>
        /// Elapsed time since Start.
        /// If running includes time spent accumulated
        /// even before last Start.
        /// </summary>
        public double Elapsed()
        {
            double elapsed = 0;

            if (_running)
            {
                TimeSpan span = DateTime.Now - Start_T;
                // The result is in seconds, as a double. Example: run 3 s, Stop, Start, and 2 s
                // later this returns 5.
                elapsed = _accum + span.TotalSeconds;
            }
            else
            {
                elapsed = _accum;
            }

            return elapsed;
        }

        /// <summary>
        /// Start the timer so that it accumulates
        /// time.  If it was running before, then
        /// this does nothing.
        /// </summary>
        public void Start()
        {
            if (!_running)
            {
                Start_T = DateTime.Now;
                _running = true;
            }
        }

        /// <summary>
        /// Stop the timer if it is running.  This 
        /// stores the internal accumulated elapsed
        /// time and prevents future accumulation.
        /// </summary>
        public void Stop()
        {
            if (_running)
            {
                // Elapsed must be read while _running is still true, or the current span would not
                // be added.
                _accum = Elapsed();
                _running = false;
            }
        }

        /// <summary>
        /// Return whether the timer is currently elapsing.
        /// </summary>
        public bool Running()
        {
            return _running;
        }
       
    }
}
