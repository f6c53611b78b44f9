using System;
using System.Reflection;
using SOLNOTEC.Support;
using Stubs;

namespace SOLNOTEC.License
{
    /// <summary>
    /// A product's licence. isLicensed is only ever the licence manager's answer for this assembly,
    /// product id, bundle and key; it is asked again every interval and when a changed key is
    /// applied, and onLicensed fires when the answer changes.
    /// </summary>
    public class LicenseKey : IDisposable {
        private readonly object _gate = new object();
        private readonly string _assembly;
        private readonly SOLNOTECTimer _timer;
        private string _id;
        private string _bundle;
        private string _key;
        private bool _isLicensed;

        public Action onLicensed;

        public LicenseKey(Assembly assembly, int seconds) {
            _assembly = assembly.GetName().Name;
            _timer = new SOLNOTECTimer(check, seconds * 1000, repeat: true, immediateFirstCall: true);
        }

        public bool isLicensed {
            get { lock (_gate) { return _isLicensed; } }
        }

        public void setID(string id) {
            lock (_gate) { _id = id; }
        }

        public void setBundle(string bundle) {
            lock (_gate) { _bundle = bundle; }
        }

        /// <summary>
        /// A key that was read from the configuration and changed is taken and asked about at once.
        /// </summary>
        public void applyKey(bool read, bool changed, string key) {
            if (!read || !changed) {
                return;
            }
            lock (_gate) { _key = key; }
            check();
        }

        private void check() {
            bool was;
            bool answer;
            lock (_gate) {
                was = _isLicensed;
                answer = LicenseManager.isLicensed(_assembly, _id, _bundle, _key);
                _isLicensed = answer;
            }
            if (answer != was) {
                onLicensed?.Invoke();
            }
        }

        public void Dispose() {
            _timer.Dispose();
        }
    }
}
