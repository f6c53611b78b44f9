using System;
using System.Threading;
using System.Timers;

/// <summary>
/// Normalized SOLNOTEC support wrapper for analog handing and low level handling in one manor.
/// </summary>
namespace SOLNOTEC.Support
{
    /// <summary>
    ///  Noramlized SOLNOTEC support wrapper for analog handing and low level handling in one manor.
    /// </summary>
    public class SOLNOTECAnalog : IDisposable
    {
        /// <summary>
        /// Crestron 0%
        /// </summary>
        public const ushort Crestron0Percent = 0;
        /// <summary>
        /// 1%
        /// </summary>
        public const ushort Crestron1Percent = 658;
        /// <summary>
        /// 99%
        /// </summary>
        public const ushort Crestron99Percent = (ushort)(Crestron1Percent * 99);
        /// <summary>
        /// 100%
        /// </summary>
        public const ushort Crestron100Percent = 65535;
        SOLNOTECAnalogChanged __onAnalog;                              // private delegate for the event

        /// <summary>
        /// Exception handler for faults raised by onAnalog subscribers.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Analog changed event
        /// </summary>
        /// <param name="analog"></param>
        public event SOLNOTECAnalogChanged onAnalog {
            // Retries until the swap lands on the delegate it read. This way concurrent subscribes
            // and unsubscribes are not lost; remove works the same way.
            add {
                SOLNOTECAnalogChanged current = __onAnalog;
                SOLNOTECAnalogChanged comparand;
                do {
                    comparand = current;
                    SOLNOTECAnalogChanged combined = (SOLNOTECAnalogChanged)Delegate.Combine(comparand, value);
                    current = Interlocked.CompareExchange(ref __onAnalog, combined, comparand);
                } while ((object)current != comparand);
            }
            remove {
                SOLNOTECAnalogChanged current = __onAnalog;
                SOLNOTECAnalogChanged comparand;
                do {
                    comparand = current;
                    SOLNOTECAnalogChanged removed = (SOLNOTECAnalogChanged)Delegate.Remove(comparand, value);
                    current = Interlocked.CompareExchange(ref __onAnalog, removed, comparand);
                } while ((object)current != comparand);
            }
        }

        //  MARK: properties
        ushort __Min;
        ushort __Max;
        ushort __incrementTimer;
        ushort __startTimer;
        ushort __uShortValue;
        /// <summary>
        /// Each _Backout bumps this. Timers capture it at creation and stand down once it differs.
        /// </summary>
        int __overallToken;             /* A token that hangups us on a particular function */
        System.Timers.Timer __dTimer;
        private readonly object concurrencyLock = new object();         // Lock access to uShortValue
        /// <summary>
        /// Counts value writes; sync fires onAnalog only when this differs from invoked.
        /// </summary>
        private int invokings;
        /// <summary>
        ///  For writing to Force
        /// </summary>
        public ushort Min {
            get { return __Min; }
            set { __Min = value; }
        }
        /// <summary>
        /// For writing to Force
        /// </summary>
        public ushort Max {
            get { return __Max; }
            set { __Max = value; }
        }
        /// <summary>
        /// Increment timer.
        ///
        /// When device can set a hold, this is the interval time.  When no device hold, this is time for ramping and
        /// stepping.
        ///
        /// Default is 100 milliseconds.
        /// </summary>
        public ushort incrementTimer {
            get { return __incrementTimer; }
            set { __incrementTimer = value; }
        }
        /// <summary>
        /// Start timer, Time required to be held before repeating when used in device presses.
        ///
        /// Default 250 milliseconds.
        /// </summary>
        public ushort startTimer {
            get { return __startTimer; }
            set { __startTimer = value; }
        }

        /// <summary>
        /// Monitor locks are reentrant, so this property can be used while concurrencyLock is
        /// already held.
        /// </summary>
        public ushort uShortValue {
            get {
                lock (concurrencyLock) {
                    return __uShortValue;
                }
            }
            set {
                lock (concurrencyLock) {
                    __uShortValue = value;
                }
            }
        }

        public SOLNOTECAnalog() {            
            Min = Crestron0Percent;
            // The default range is 0 to 100; stepping and ramping never move past Max or below
            // Min.
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        public override string ToString() {
            return $"{base.ToString()}.Log={uShortValue}";
        }

        //  MARK: methods:
        /// <summary>
        /// For CSI locked presses on buttons, etc.
        ///
        /// True to hold and repeat increments, false is "Stop()" button compliance
        /// </summary>
        /// <param name="press"></param>
        public void Raise(bool press) {
            if (press) {
                _Raise(true);
            } else {
                Stop();
            }
        }
        /// <summary>
        /// For CSI locked presses on buttons, etc.
        ///
        /// True to hold and repeat increments, false is "Stop()" button compliance.
        /// </summary>
        /// <param name="press"></param>
        public void Lower(bool press) {
            if (press) {
                _Raise(false);
            } else {
                Stop();
            }
        }
        /// <summary>
        /// This function can be given an arbitrary value to set the analog at. This function can be
        /// called any time; while holding, not holding, or while ramping.
        /// </summary>
        /// <param name="analog"></param>
        public void updateAnalog(ushort analog) {
            // Does not stop a running ramp or hold; a live timer carries on from the new value.
            lock (concurrencyLock) {
                _updateAnalog(analog);
            }
            // sync runs outside the lock so subscribers never run with concurrencyLock held.
            sync();
        }
        /// <summary>
        /// Stop will stop, so much as stop any ramping or polling increment or decrement operations. This
        /// function does not restart the analog at any minimum, maximum, or any analog value. Stop will
        /// also reset the internal _token member so that old isDone events are forgotten about.
        /// </summary>
        public void Stop() {
            lock (concurrencyLock) {
                _Backout();
            }
        }
        /// <summary>
        /// Dispose of all resources
        /// </summary>
        public void Dispose() { Stop(); }
        /// <summary>
        /// Ramp will gently ramp to a target in 2 seconds (no matter the distance); and most result in assuming the last value
        ///       of update_analog call.
        /// </summary>
        /// <param name="target">The ramp target</param>
        public void Ramp(ushort target) {
            bool ramping = false;
            // Stepping never moves past Max or below Min, so a target outside them lands on the
            // nearer bound.
            target = Math.Min(Math.Max(target, Min), Max);
            lock (concurrencyLock) {
                _Backout();
                double interval;
                ushort current = uShortValue;
                if (target == current) {                            // ramping to same element, ignore
                    _updateAnalog(target);
                } else {                                            // ramping Force different rate based on distance then verify the rate is sane
                    ramping = true;
                    // Milliseconds per step, aiming at two seconds in total. A distance of 10
                    // gives 200 ms per step over 10 ticks.
                    interval = 2000d / (Math.Abs(target - current));
                    int steps = 1;
                    // Ticks are kept at 150 ms or more by taking several steps per tick. For 0 to
                    // 100, interval is 20, so steps = Math.Round(7.5) + 1 = 9 (7.5 rounds to even,
                    // 8). That makes 12 ticks, about 1.8 s.
                    if (interval < 150){                            // accelerate Force faster steps, larger increment to same effect in 2s
                        steps = ((int)Math.Round(150 / interval)) + 1;
                        interval = 150;
                    }
                    // The direction is fixed when the ramp starts.
                    bool upward = target > current;
                    // A later Stop, Ramp, Raise or Lower bumps the token and retires this timer.
                    int token = __overallToken;
                    __dTimer = new System.Timers.Timer (interval) { AutoReset = true };
                    // Runs on a pool thread; the steps are taken under concurrencyLock, so an
                    // updateAnalog from another thread is not overwritten, and sync runs outside it.
                    __dTimer.Elapsed += (sender, args) => {
                        if (token != __overallToken) {                  // Take me out!
                            ((System.Timers.Timer)sender).Stop();
                            return;
                        }
                        lock (concurrencyLock) {
                            for (int it = 0; it < steps; ++it) {
                                if (upward && uShortValue >= target || !upward && uShortValue <= target) {
                                    ((System.Timers.Timer)sender).Stop();
                                    // The ramp lands exactly on target.
                                    _updateAnalog(target);
                                    break;
                                }
                                _updateAnalog(upward ? IncrementCrestron(uShortValue) : DecrementCrestron(uShortValue));
                            }
                        }
                        sync();
                    };
                    __dTimer.Start();
                }
                
            }
            // A started ramp syncs from its own timer; otherwise the immediate write is delivered
            // here.
            if (!ramping) {
                sync();
            }
        }
        //  MARK: fold-works.

        /// <summary>
        /// SOLNOTEC standard to take a human representative percentage below and ranges between 0% and 100%.
        /// </summary>
        /// <param name="percentage"></param>
        public static ushort ToCrestron(int percentage) {
            if (percentage <= 0) {
                return Crestron0Percent;
            }
            if (percentage >= 100) {
                return Crestron100Percent;
            }
            // Steps of 658: 50 gives 32900 and 99 gives 65142. Only 100 or more reaches 65535.
            return (ushort)(percentage * Crestron1Percent);
        }
        /// <summary>
        /// Crestron to generic percentage.
        /// </summary>
        /// <param name="percentage"></param>
        public static ushort FromCrestron(ushort percentage) {
            // Rounded to the nearest percent, so 32900 gives 50. 65535 is mapped to 100
            // explicitly.
            return (ushort)(percentage == Crestron100Percent ? 100 : (ushort)(percentage / (float)Crestron1Percent + 0.5f));
        }

        /// <summary>
        /// Scale the given value from the scale of inLow/inHigh to outLow/outHigh.
        /// </summary>
        /// <param name="value">The incoming value to be converted</param>
        /// <param name="inLow">Lower bound of the value's current range</param>
        /// <param name="inHigh">Upper bound of the value's current range</param>
        /// <param name="outLow">Lower bound of the value's target range</param>
        /// <param name="outHigh">Upper bound of the value's target range</param>
        /// <returns>The value scaled proportionately to the output range, //  representative of the value's original position in the input range based on the output range.</returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh) {
            // An empty input range returns outLow instead of dividing by zero. The result is not
            // clamped and is truncated toward zero. Scale(50,0,100,0,200) is 100, and
            // Scale(150,0,100,0,200) is 300.
            return inHigh == inLow ? outLow : (short)((((value - inLow) / (float)(inHigh - inLow)) * (outHigh - outLow)) + outLow);
        }
        /// <summary>
        /// Return the percent incremented by 1 or max (do not affect)
        /// </summary>
        /// <param name="percentage"></param>
        public ushort IncrementCrestron(ushort percentage) {
            if (percentage < Max) { ++percentage; }
            return percentage;
        }
        /// <summary>
        /// Return the percent decremented by 1 or min(do not affect)
        /// </summary>
        /// <param name="percentage"></param>
        public ushort DecrementCrestron(ushort percentage) {
            if (percentage > Min) { --percentage; }
            return percentage;
        }



        //  MARK: private methods
        void _Raise(bool raising) {

            lock (concurrencyLock) {
                _Backout();
                // The first step is taken at once; a timer is armed only when that step did not
                // reach a boundary.
                if (_Increment(raising)) {
                    int token = __overallToken;
                    // System.Timers.Timer rejects an interval of 0, hence the floor of 1 ms.
                    __dTimer = new System.Timers.Timer (Math.Max ((int)startTimer, 1)) { AutoReset = false };
                    __dTimer.Elapsed += (object sender, ElapsedEventArgs args) => {
                        ((System.Timers.Timer)sender).Dispose();
                        if (token != __overallToken) {                      // Time to stop
                            return;
                        }
                        __dTimer = new System.Timers.Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };
                        __dTimer.Elapsed += (repeatSender, repeatArgs) => {
                            if (token != __overallToken || !_Increment(raising)) {  // Mark Done or Boundary Reached
                                ((System.Timers.Timer)repeatSender).Stop();
                                return;
                            }
                            sync();
                        };
                        __dTimer.Start();
                    };
                    __dTimer.Start();
                }
            
            }
            sync();
            
        }
        /// <summary>
        /// Attempt to raise or lower based this device's boundaries BEFORE determining is an event needs to be
        /// forward. Returns true when sync/update call should be placed
        /// </summary>
        /// <param name="raising"></param>
        /// <returns>Returns a "CanCountinue" value, true if it makes sense to progress into another round/iteration</returns>
        bool _Increment(bool raising) {
            // The hold timer calls this outside concurrencyLock; the lock keeps the step whole.
            lock (concurrencyLock) {
                ushort value = uShortValue;
                ushort next;
                if (raising) {
                    next = (value < Max) ? (ushort)(value + 1) : Max;
                } else {
                    next = (value > Min) ? (ushort)(value - 1) : Min;
                }
                _updateAnalog(next);
                // False once the step lands on a boundary: with Max 100, 99 steps to 100 and returns
                // false. A clamped write still counts as a change, so sync reports the boundary again.
                return raising ? next < Max : next > Min;       // Edge conditions, do not repeat again
            }
        }
        /// <summary>
        /// If locked, assign the value, but do not sync
        /// </summary>
        /// <param name="analog"></param>
        void _updateAnalog(ushort analog) {
            uShortValue = analog;                      // Assign internal value
            ++invokings;
        }
        /// <summary>
        /// If locked, invalidate any internal pulse or rampers or timers -- do not sync
        /// </summary>
        void _Backout() {
            // The token is bumped before the timer is stopped. An Elapsed already in flight cannot
            // be recalled by Stop, but it will see the new token.
            ++__overallToken; // next iteration
            if (__dTimer == null) {
                return;
            }
            __dTimer.Stop();
            __dTimer.Dispose();
            __dTimer = null;
        }
        int _delivering;                // 1 while one thread delivers to onAnalog
        int invoked;                    // Last invokings value delivered to onAnalog
        /// <summary>
        /// Conditionally invokes the event only if needed.
        /// </summary>
        void sync() {                                
            while (true) {
                // Only one thread delivers at a time. A thread that loses returns, relying on the
                // winner to pick up its write.
                if (Interlocked.CompareExchange(ref _delivering, 1, 0) != 0) {
                    return;                     // Another thread is delivering
                }               
                try {
                    // Only the latest value is delivered: three writes made while a subscriber
                    // runs produce one callback, carrying the last value.
                    for (;;) {                              // read loop    
                        ushort analog;
                        lock (concurrencyLock) {
                            if (invokings == invoked) {
                                break;
                            }
                            invoked = invokings;
                            analog = __uShortValue;
                        }
                        try {
                            __onAnalog?.Invoke(analog);
                        }
                        catch (Exception e) {
                            // A throwing subscriber is reported, and delivery continues.
                            onException?.Invoke("Unhandled exception from SOLNOTECAnalog.onAnalog closure.", e);
                        }
                    }
                } finally {
                    Volatile.Write(ref _delivering, 0);
                }
                // A write whose sync lost the race just before the flag was released would
                // otherwise go undelivered, so the loop goes round again.
                lock (concurrencyLock) {                    // Catch a write that arrived while releasing
                    if (invokings == invoked) {
                        return;
                    }
                }
            }
        }
    }
}
