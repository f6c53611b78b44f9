using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SOLNOTEC.Devices;
using Stubs;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A CPLLCJBL joined to the unit stand-in as Extension joins it to the transport.
    /// </summary>
    public sealed class Rig : IDisposable {
        public readonly MC14Unit unit = new MC14Unit();
        public readonly CPLLCJBL jbl = new CPLLCJBL();
        public int adds, updates;

        public Rig(bool on = false, bool silent = false) {
            unit.power = on ? "ON" : "OFF";
            unit.silent = silent;
            jbl.onSend = data => jbl.Received(unit.Write(data));
            jbl.onAdd = r => adds++;
            jbl.onUpdate = r => updates++;
        }

        public JBLReceiver receiver => jbl.receiver;

        /// <summary>
        /// How many frames the unit has read that start with the command, after the prefix.
        /// </summary>
        public int count(string command) => unit.received.Count(f => f.Substring(3).StartsWith(command));

        public static void until(Func<bool> done, int milliseconds = 4000) {
            for (int waited = 0; !done() && waited < milliseconds; waited += 20) Thread.Sleep(20);
            Xunit.Assert.True(done());
        }

        public void Dispose() => jbl.Dispose();

        /// <summary>
        /// Tests wait on pool threads; without spare threads the timers under test would lag.
        /// </summary>
        [ModuleInitializer]
        internal static void spareThreads() => ThreadPool.SetMinThreads(64, 64);
    }
}
