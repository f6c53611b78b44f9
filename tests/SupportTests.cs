/*
 * Checks the support helpers: SOLNOTECAnalog's raise, lower, ramp and scaling; byte and string
 * copying with hex escapes; hex dumps; and SOLNOTECPolling's back-off, fault reporting and release
 * by scope. The timing tests assert ranges rather than exact counts, so scheduler jitter can't
 * make them fail.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AnalogTests {
        [Fact]
        public void RaiseHoldsAndRepeatsUntilReleasedAndStopsAtItsBounds() {
            using SOLNOTECAnalog analog = new SOLNOTECAnalog();
            List<ushort> seen = new List<ushort>();
            analog.onAnalog += value => { lock (seen) seen.Add(value); };

            // Raise(true) steps to 1 at once and then repeats while held; after 650 ms the value
            // is between 3 and 6, and releasing freezes it.
            analog.Raise(true);
            Assert.Equal(1, analog.uShortValue);
            Thread.Sleep(650);
            analog.Raise(false);
            ushort held = analog.uShortValue;
            Assert.InRange(held, 3, 6);
            Thread.Sleep(300);
            Assert.Equal(held, analog.uShortValue);
            // The last value delivered to subscribers matches the held value.
            lock (seen) Assert.Equal(held, seen[seen.Count - 1]);

            // The bounds clamp: a held raise from 99 stops at 100, and a held lower from 1 stops
            // at 0.
            analog.updateAnalog(99);
            analog.Raise(true);
            Thread.Sleep(400);
            Assert.Equal(100, analog.uShortValue);
            analog.updateAnalog(1);
            analog.Lower(true);
            Thread.Sleep(400);
            Assert.Equal(0, analog.uShortValue);
        }

        [Fact]
        public void RampLandsOnItsTargetInAboutTwoSecondsAndStopHaltsIt() {
            using SOLNOTECAnalog analog = new SOLNOTECAnalog();
            ushort last = 0;
            analog.onAnalog += value => last = value;
            // A ramp from 0 to 10 is roughly halfway after 1 s and exactly 10 by 2.5 s.
            analog.Ramp(10);
            Thread.Sleep(1000);
            Assert.InRange(analog.uShortValue, 3, 7);
            Thread.Sleep(1500);
            Assert.Equal(10, analog.uShortValue);
            Assert.Equal(10, last);

            analog.Ramp(100);
            Thread.Sleep(500);
            // Stop halts the ramp partway, and the value then stays put.
            analog.Stop();
            ushort stopped = analog.uShortValue;
            Assert.InRange(stopped, 11, 99);
            Thread.Sleep(400);
            Assert.Equal(stopped, analog.uShortValue);

            // A target past Max lands on Max, and the ramp ends there.
            analog.updateAnalog(0);
            analog.Ramp(SOLNOTECAnalog.Crestron100Percent);
            Thread.Sleep(2500);
            Assert.Equal(100, analog.uShortValue);
            // No change events after landing show that the ramp timer has ended.
            int changes = 0;
            analog.onAnalog += value => changes++;
            Thread.Sleep(400);
            Assert.Equal(0, changes);
        }

        [Fact]
        public void UpdateAnalogDeliversAndASubscriberFaultIsReported() {
            using SOLNOTECAnalog analog = new SOLNOTECAnalog();
            Exception reported = null;
            // A throwing subscriber doesn't stop the value from being set, and its exception goes
            // to onException.
            analog.onException = (text, e) => reported = e;
            analog.onAnalog += value => throw new InvalidOperationException("subscriber");
            analog.updateAnalog(42);
            Assert.Equal(42, analog.uShortValue);
            Assert.IsType<InvalidOperationException>(reported);
        }

        [Fact]
        public void CrestronPercentagesAndScale() {
            // ToCrestron(50) gives 32900, not half of 65535, and it clamps 120 to 65535 and -1 to
            // 0; FromCrestron maps both values back.
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(120));
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-1));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            // Scale maps linearly without clamping, so 150 on 0–100 scaled to 0–200 gives 300; an
            // empty input range (5 to 5) returns the low output, 7, instead of dividing by zero.
            Assert.Equal(300, SOLNOTECAnalog.Scale(150, 0, 100, 0, 200));
            Assert.Equal(7, SOLNOTECAnalog.Scale(1, 5, 5, 7, 9));
        }
    }

    public class CopyAndDumpTests {
        [Fact]
        public void CopyKeepsEveryByteAndDecodesHexEscapes() {
            byte[] bytes = { 0x41, 0x00, 0xff };
            // Each byte maps to the char with the same value, so 0x00 and 0xff survive the round
            // trip, and null gives an empty result either way.
            Assert.Equal("A\0\u00ff", SOLNOTECCopy.BytesToString(bytes));
            Assert.Equal(bytes, SOLNOTECCopy.StringToBytes("A\0\u00ff"));
            Assert.Equal(string.Empty, SOLNOTECCopy.BytesToString(null));
            Assert.Empty(SOLNOTECCopy.StringToBytes(null));
            // A \x followed by two hex digits in either case becomes one char, while "\x4" with a
            // single digit and "\xg1" stay as written.
            Assert.Equal("a\u007fb\u00ABc\\x4", SOLNOTECCopy.ToBinaryString("a\\x7fb\\xaBc\\x4"));
            Assert.Equal("\\xg1", SOLNOTECCopy.ToBinaryString("\\xg1"));
        }

        [Fact]
        public void DumpWritesTwentyBytesARow() {
            // A null buffer returns just the label; bytes print as lowercase two-digit hex
            // separated by spaces.
            Assert.Equal("L:", SOLNOTECDump.Hex("L:", (byte[])null));
            Assert.Equal("L:41 0d", SOLNOTECDump.Hex("L:", "A\r"));
            // 45 bytes at 20 per row make three rows separated by CRLF.
            string dump = SOLNOTECDump.Hex(null, new byte[45]);
            Assert.Equal(3, dump.Split("\r\n").Length);
            Assert.StartsWith("00 00", dump);
        }
    }

    [Collection("ambient")]
    public class PollingTests {
        [Fact]
        public void PollingBacksOffReportsFaultsAndIsReleasedWithItsScope() {
            object owner = new object();
            // A new SOLNOTECPolling takes the ambient object as its scope, which is why this test
            // shares the ambient collection.
            SOLNOTECPolling.ambient = owner;
            SOLNOTECPolling polling = new SOLNOTECPolling { backoffMaximum = 0.35 };
            Assert.Same(owner, polling.scope);
            int calls = 0;
            Exception reported = null;
            // The timeout callback throws every time, yet polling keeps firing and reports each
            // throw.
            polling.onTimedout = () => { calls++; throw new InvalidOperationException("link"); };
            polling.onException = (text, e) => reported = e;

            polling.Start(0.1);
            Rig.until(() => calls >= 2, 1000);
            Assert.IsType<InvalidOperationException>(reported);
            // Failed grows the interval: the first failure keeps 0.1, the second doubles it to
            // 0.2, and later failures cap it at backoffMaximum, 0.35.
            polling.Failed();
            Assert.Equal(0.1, polling.interval);
            polling.Failed();
            Assert.Equal(0.2, polling.interval);
            polling.Failed();
            polling.Failed();
            Assert.Equal(0.35, polling.interval);

            // Releasing the owner clears the ambient object and stops the polling tied to it, so
            // no calls arrive in the next 500 ms.
            SOLNOTECPolling.release(owner);
            Assert.Null(SOLNOTECPolling.ambient);
            int released = calls;
            Thread.Sleep(500);
            Assert.Equal(released, calls);
        }
    }
}
