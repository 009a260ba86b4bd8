using System;
using System.Threading;

namespace Qualevex.Utilities {
    public abstract class InterfaceServer : ComponentInterface {
        #region VARIABLE DECLARITIONS

        private bool _created;
        Semaphore _unique;
        #endregion

        /// <summary>
        /// Receives each queued command as raw bytes, one call per popped command.
        /// </summary>
        protected abstract void process_command_ifs(byte[] cmd);

        public InterfaceServer(string name)
            : base(name) {
            // The name makes the semaphore shared by every process using it. It starts at one, so
            // only the first server on a name takes it and sees Created true.
            _unique = new Semaphore(1, 1, name + "unique");
            _created = _unique.WaitOne(0, false);
        }

        ~InterfaceServer() {
        }

        public override bool initialize() {
            base.initialize();

            if (_initialized) {
                try {
                    //clear all pending commands
                    while (_cmdQ.Pop() != null) ;
                    _action_done_signal.Release();
                }
                catch (SemaphoreFullException) {
                    _initialized = true;
                }
                catch (Exception) {
                    _initialized = false;
                }
            }
            return _initialized;
        }

        public bool Created { get { return _created; } }

        public void service_interface() {
            try {
                // Waits at most 10 ms, so a polling loop stays responsive; one command is served
                // per signal.
                if (_action_start_signal.WaitOne(10, false)) {
                    byte[] cmd = _cmdQ.Pop();

                    if (cmd != null) {
                        process_command_ifs(cmd);
                    }
                }
            }
            catch { }
        }
    }
}
