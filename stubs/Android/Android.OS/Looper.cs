// Stand-in for Android.OS.Looper (Mono.Android): the main (UI) thread's message loop.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// A thread-safe queue of actions run one by one on the thread that runs Loop(). The launcher
    /// prepares the main looper on its own thread, starts the activity, then runs the loop.
    /// </summary>
    public sealed class Looper
    {
        static readonly object _mainLock = new object();
        static Looper _mainLooper;
        [ThreadStatic]
        static Looper _myLooper;

        readonly Queue<Action> _queue = new Queue<Action>();
        bool _quitting;
        System.Threading.Thread _thread;

        /// <summary>
        /// How many actions the loop has run; read on the looper's own thread.
        /// </summary>
        internal long Handled { get; private set; }

        Looper(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        /// <summary>
        /// The main looper; until the launcher prepares it, one not yet bound to a thread (the
        /// first thread to run Loop() becomes the main thread).
        /// </summary>
        public static Looper MainLooper
        {
            get
            {
                lock (_mainLock)
                {
                    return _mainLooper ??= new Looper(null);
                }
            }
        }

        /// <summary>
        /// Makes the calling thread the main thread with a fresh, empty main looper.
        /// </summary>
        public static void PrepareMainLooper()
        {
            var looper = new Looper(System.Threading.Thread.CurrentThread);
            lock (_mainLock)
            {
                _mainLooper = looper;
            }
            _myLooper = looper;
        }

        /// <summary>
        /// The looper of the calling thread, or null when the thread has none.
        /// </summary>
        public static Looper MyLooper()
        {
            return _myLooper;
        }

        public System.Threading.Thread Thread
        {
            get
            {
                lock (_queue)
                {
                    return _thread;
                }
            }
        }

        public bool IsCurrentThread => Thread == System.Threading.Thread.CurrentThread;

        /// <summary>
        /// Queues the action to run on the looper's thread. Returns false once the looper has quit.
        /// </summary>
        public bool Post(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            lock (_queue)
            {
                if (_quitting)
                {
                    return false;
                }
                _queue.Enqueue(action);
                Monitor.PulseAll(_queue);
                return true;
            }
        }

        /// <summary>
        /// Runs the queued actions on the calling thread, waiting for new ones, until Quit().
        /// An exception thrown by an action ends the loop and reaches the caller, as an uncaught
        /// exception on the main thread ends the app.
        /// </summary>
        public void Loop()
        {
            lock (_queue)
            {
                if (_thread == null)
                {
                    _thread = System.Threading.Thread.CurrentThread;
                }
                else if (_thread != System.Threading.Thread.CurrentThread)
                {
                    throw new InvalidOperationException("A looper runs only on its own thread.");
                }
            }
            _myLooper = this;
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_quitting)
                    {
                        Monitor.Wait(_queue);
                    }
                    if (_quitting)
                    {
                        return;
                    }
                    action = _queue.Dequeue();
                }
                action();
                Handled++;
            }
        }

        /// <summary>
        /// Ends the loop; actions still queued are dropped and later posts are refused.
        /// </summary>
        public void Quit()
        {
            lock (_queue)
            {
                _quitting = true;
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }
        }
    }
}
