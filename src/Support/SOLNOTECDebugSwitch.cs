using System;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Debugging for one module: on when created on, or while alsoOn says so. After Start it checks
    /// every second and calls onChanged when isOn changes.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable {
        private readonly bool _on;
        private bool _last;
        private SOLNOTECTimer _timer;

        public Action<bool> onChanged;
        public Func<bool> alsoOn;
        public Action<string, Exception> onException;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool on) {
            _on = on;
            _last = on;
            Logger = new SOLNOTECLogger(module ?? assembly.GetName().Name);
        }

        public SOLNOTECLogger Logger { get; }

        public bool isOn => _on || alsoOn?.Invoke() == true;

        /// <summary>
        /// Where the log is written; null writes nothing.
        /// </summary>
        public Action<string> onConsole {
            get { return Logger.onConsole; }
            set { Logger.onConsole = value; }
        }

        public void Log(string text) {
            Logger.Log(text);
        }

        public void Start() {
            _timer = new SOLNOTECTimer(check, 1000, repeat: true, immediateFirstCall: true);
        }

        private void check() {
            try {
                bool on = isOn;
                if (on != _last) {
                    _last = on;
                    onChanged?.Invoke(on);
                }
            }
            catch (Exception e) {
                onException?.Invoke("SOLNOTECDebugSwitch.check()", e);
            }
        }

        public void Dispose() {
            _timer?.Dispose();
        }
    }

    /// <summary>
    /// Writes a module's log lines, named, to onConsole.
    /// </summary>
    public class SOLNOTECLogger {
        private readonly string _name;

        public Action<string> onConsole;

        public SOLNOTECLogger(string name) {
            _name = name;
        }

        public void Log(string text) {
            onConsole?.Invoke($"[{_name}] {text}");
        }
    }
}
