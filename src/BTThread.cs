/*
 * Runs a subclass's ThreadMain on a Thread and tracks its state under a lock on the instance.
 * Start builds and launches a fresh Thread that runs ThreadStartMain. That method calls
 * ThreadMain, swallows any exception it throws, and sets the state back to STOPPED when it
 * returns. Quit only raises a flag, which ThreadMain must poll through QuitStatus before it
 * returns. Dispose waits in 10 ms sleeps until that happens.
 */
using System;
using System.Threading;

namespace Qualevex.Utilities {
    /// <summary>
    /// Wrapper for the System.Thread class..
    /// </summary>
    public class BTThread : IDisposable {
        public enum THREADSTATES { ACTIVE, SUSPENDED, STOPPED };

        protected Thread _threadHandle;
        protected THREADSTATES _state;
        protected bool _QUITFLAGGED;

        public BTThread(string name, ThreadPriority priority) {
            _state = THREADSTATES.STOPPED;
            // This Thread only holds the name and priority. Start always builds a fresh Thread,
            // because a Thread cannot be started twice.
            _threadHandle = new Thread(ThreadStartMain);
            // The MTA setting applies to this placeholder only; Start copies just the name and
            // priority into the Thread it builds.
            _threadHandle.SetApartmentState(ApartmentState.MTA);
            _threadHandle.Name = name;
            _threadHandle.Priority = priority;
        }

        public BTThread(string name) : this(name, ThreadPriority.Normal) { }

        ~BTThread() {
            Dispose();
        }

        public void Dispose() {
            // Blocks until ThreadMain returns, so a ThreadMain that never checks QuitStatus keeps
            // this loop going. The finalizer also runs this path.
            if (ThreadState == THREADSTATES.ACTIVE) {
                Quit();
                while (ThreadState == THREADSTATES.ACTIVE) {
                    try {
                        Thread.Sleep(10);
                    }
                    catch { }
                }
            }
            _threadHandle = null;
        }

        public virtual bool Start() {
            lock (this) {
                if (ThreadState != THREADSTATES.ACTIVE) {
                    try {
                        // Cleared before launch, so a Quit left over from the previous run does
                        // not end the new one at once.
                        _QUITFLAGGED = false;
                        lock (this) {
                            // A new Thread per start lets a stopped wrapper run again; the name and
                            // priority are carried over.
                            Thread tmp = new Thread(ThreadStartMain);
                            tmp.Name = _threadHandle.Name;
                            tmp.Priority = _threadHandle.Priority;
                            _threadHandle = tmp;
                            _threadHandle.Start();
                            // The new thread's finally block needs this same lock, so it cannot
                            // write STOPPED until this ACTIVE is set and the lock is released.
                            _state = THREADSTATES.ACTIVE;
                        }
                        return true;
                    }
                    catch {
                        // If building or starting the thread throws, the state is left unchanged
                        // and false is returned.
                        return false;
                    }
                }
                // Calling Start while already ACTIVE returns false and does nothing.
                return false;
            }
        }

        /// <summary>
        /// Pass the ThreadMain function as a delegate to the thread.All thread functors must
        /// inherit from BTThread and override the ThreadMain.
        /// </summary>
        public virtual void ThreadMain() { }

        /// <summary>
        /// Sets the thread to quit status.
        /// </summary>
        public virtual void Quit() {
            lock (this) {
                _QUITFLAGGED = true;
            }
        }

        public bool QuitStatus {
            get {
                bool ret;
                lock (this) {
                    ret = _QUITFLAGGED;
                }
                return ret;
            }
        }

        public bool IsActive {
            get {
                bool ret;
                lock (this) {
                    ret = _state == THREADSTATES.ACTIVE;
                }
                return ret;
            }
        }

        public virtual bool SetThreadPriority(ThreadPriority priority) {
            try {
                lock (this) {
                    // Changes only the current Thread; Start carries this priority into the next
                    // one. Returns false if the Thread rejects the change.
                    _threadHandle.Priority = priority;
                }
                return true;
            }
            catch {
                return false;
            }
        }

        public THREADSTATES ThreadState {
            get {
                THREADSTATES ret;
                lock (this) {
                    ret = _state;
                }
                return ret;
            }
        }

        public string ThreadName {
            get {
                string ret;
                lock (this) {
                    ret = _threadHandle.Name;
                }
                return ret;
            }
        }

        public Thread ThreadHandle {
            get {
                return _threadHandle;
            }
        }

        /// <summary>
        /// This is the entry point of every started Thread. Its finally block ensures the STOPPED
        /// state that Start and Dispose rely on, even when ThreadMain throws.
        /// </summary>
        private void ThreadStartMain() {
            try {
                ThreadMain();
            }
            catch (Exception) {
            }
            finally {
                lock (this) {
                    _state = THREADSTATES.STOPPED;
                }
            }
        }
    }
}
