/*
 * Tracks how requests on a communication link turn out: counts of timeouts and responses, the
 * share that failed, and the current, lowest and highest latency, plus an average over a sliding
 * window of recent timings. Every public value is set through SetField, so bound views are told of
 * each change. MessageDone and MessageTimeout are the update points a caller invokes per request,
 * and Clear puts the counters and latencies back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peek.Common;

namespace Galtetia.Communications.Model
{
    public class CommStats : NotifyPropertyChangedBase
    {
        long _timeouts = 0;
        long _responses = 0;
        double _percentFailed = 0;
        /// <summary>
        /// Sliding window for LatencyAverage; holds at most MaxTimings values after each
        /// MessageDone.
        /// </summary>
        Queue<Double> _recentTimings = new Queue<Double>();
        private int _maxTimings = 10;
        private long _latencyCurrent;
        private long _latencyMax;
        private long _latencyMin;
        private double _latencyAverage;

        public int MaxTimings
        {
            get
            {
                return _maxTimings;
            }
            set
            {
                SetField(ref _maxTimings, value);
            }
        }
        public long Timeouts
        {
            get
            {
                return _timeouts;
            }
            set
            {
                SetField(ref _timeouts, value);
            }
        }
        public long Responses
        {
            get
            {
                return _responses;
            }
            set
            {
                SetField(ref _responses, value);
            }
        }
        public double PercentFailed
        {
            get
            {
                return _percentFailed;
            }
            set
            {
                SetField(ref _percentFailed, value);
            }
        }
        public double LatencyAverage
        {
            get
            {
                return _latencyAverage;
            }
            set
            {
                SetField(ref _latencyAverage, value);
            }
        }
        public long LatencyMax
        {
            get
            {
                return _latencyMax;
            }
            set
            {
                SetField(ref _latencyMax, value);
            }
        }
        public long LatencyMin
        {
            get
            {
                return _latencyMin;
            }
            set
            {
                SetField(ref _latencyMin, value);
            }
        }
        public long LatencyCurrent
        {
            get
            {
                return _latencyCurrent;
            }
            set
            {
                SetField(ref _latencyCurrent, value);
            }
        }

        /// <summary>
        /// PercentFailed is not reset here; it changes again on the next MessageDone or
        /// MessageTimeout.
        /// </summary>
        public void Clear()
        {
            Timeouts = 0;
            Responses = 0;
            LatencyAverage = 0;
            LatencyMax = 0;
            LatencyMin = 0;
            LatencyCurrent = 0;
            _recentTimings.Clear();
        }

        public void MessageTimeout()
        {
            ++Timeouts;
            UpdatePercentFailed();
        }

        public void MessageDone(long milliseconds)
        {
            ++Responses;
            LatencyCurrent = milliseconds;
            // When the window overflows, only one old timing is dropped per call, so lowering
            // MaxTimings shrinks the window by one sample per response.
            _recentTimings.Enqueue(milliseconds);
            if (_recentTimings.Count > MaxTimings)
            {
                _recentTimings.Dequeue();
            }
            LatencyAverage = _recentTimings.Average();
            // A zero minimum means no minimum yet, so the first timing always becomes the minimum;
            // with timings 5, 3, 8 the minimum ends at 3 and the maximum at 8.
            if ((_latencyMin == 0) || (milliseconds < _latencyMin))
            {
                LatencyMin = milliseconds;
            }
            if (milliseconds > _latencyMax)
            {
                LatencyMax = milliseconds;
            }
            UpdatePercentFailed();
        }

        /// <summary>
        /// Both callers increment a counter first, so the denominator is at least 1; 1 timeout and
        /// 3 responses give 1 / 4 * 100 = 25.0.
        /// </summary>
        private void UpdatePercentFailed()
        {
            PercentFailed = ((double)Timeouts / (Timeouts + Responses)) * 100.0;
        }
    }
}
