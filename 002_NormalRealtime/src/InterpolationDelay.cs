using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// Adapts the playback delay for remote interpolation to the measured latency and stays within
    /// [0, 0.3] seconds.
    /// </summary>
    internal class InterpolationDelay
    {
        #region Constants

        const float DEFAULT_DELAY = 0.1f;
        const float MAXIMUM_DELAY = 0.3f;

        #endregion

        #region Variables

        public float delay { get; private set; } = DEFAULT_DELAY;
        public double basis { get; private set; } = 0;

        bool _initialized = false;
        private readonly float _delayIncrement;
        private readonly float _delayDecrement;
        private int _penaltyCounter = 0;
        private int _correctCounter = 0;

        #endregion

        #region Init

        public InterpolationDelay(float increment = 0.005f, float decrement = 0.005f)
        {
            _delayIncrement = increment;
            _delayDecrement = decrement;
        }

        #endregion

        #region Public Methods

        public void Reset()
        {
            _initialized = false;
            _penaltyCounter = 0;
            _correctCounter = 0;
            delay = DEFAULT_DELAY;
            basis = 0;
        }

        /// <summary>
        /// Example: with a send interval of 0.05 and 0.1 of measured latency, the target band is
        /// [0.17, 0.21]. The first call snaps delay to the bottom of that band, within [0, 0.3].
        /// </summary>
        public void Adjust(double sent, double arrived, double sendInterval)
        {
            var measuredDelay = (float)(arrived - sent);
            
            var sendIntervalSeconds = (float)sendInterval;

            var minDelay = sendIntervalSeconds + measuredDelay * 1.2f;
            var maxDelay = sendIntervalSeconds + measuredDelay * 1.6f;

            if (!_initialized)
            {
                _initialized = true;
                delay = Mathf.Clamp(minDelay, 0, MAXIMUM_DELAY);
                basis = sent;
                return;
            }

            // Calculate whether our delay is penalized or not.
            if (delay >= minDelay && delay <= maxDelay) _correctCounter++;
            else if (delay < minDelay) _penaltyCounter++;
            else if (delay > maxDelay) _penaltyCounter--;

            // Tweak the delay
            if (_correctCounter >= 20)
            {
                // Twenty in-band samples since the last step bring the penalty back one step toward zero.
                if (_penaltyCounter < 0) _penaltyCounter++;
                if (_penaltyCounter > 0) _penaltyCounter--;
                _correctCounter = 0;
            }
            else if (_penaltyCounter >= 5)
            {
                _correctCounter = 0;
                _penaltyCounter = 0;
                delay += _delayIncrement;
            }
            else if (_penaltyCounter <= -5)
            {
                _correctCounter = 0;
                _penaltyCounter = 0;
                delay -= _delayDecrement;
            }

            // Keep the delay in bounds
            if (delay > MAXIMUM_DELAY) delay = MAXIMUM_DELAY;
            if (delay < 0) delay = 0;

            basis = sent;
        }

        #endregion
    }
}
