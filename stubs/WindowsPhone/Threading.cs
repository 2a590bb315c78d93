// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): System.Windows.Threading.
// One UI thread queue: BeginInvoke from any thread; it runs, with the timers, while the emulator pumps it.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private static Dispatcher s_UI;
        private readonly ConcurrentQueue<Action> m_Queue = new ConcurrentQueue<Action>();
        internal readonly AutoResetEvent m_Signal = new AutoResetEvent(false);
        internal readonly List<DispatcherTimer> m_Timers = new List<DispatcherTimer>();
        internal Thread m_Thread;

        private Dispatcher(Thread thread) { m_Thread = thread; }

        internal static Dispatcher UI { get { return s_UI ?? (s_UI = new Dispatcher(Thread.CurrentThread)); } }

        // The thread that launches the app becomes the UI thread.
        internal static void Reset(Thread thread) { s_UI = new Dispatcher(thread); }

        public bool CheckAccess() { return Thread.CurrentThread == m_Thread; }

        /// <summary>
        /// Returns nothing here, while Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            m_Queue.Enqueue(a);
            m_Signal.Set();
        }

        internal bool RunOne()
        {
            Action a;
            if (!m_Queue.TryDequeue(out a)) return false;
            a();
            return true;
        }

        internal bool RunDueTimers()
        {
            DateTime now = DateTime.UtcNow;
            DispatcherTimer due = m_Timers.Where(t => t.m_Due <= now).OrderBy(t => t.m_Due).FirstOrDefault();
            if (due == null) return false;
            due.m_Due = now + due.Interval;
            due.RaiseTick();
            return true;
        }

        internal double MsToNextTimer()
        {
            if (m_Timers.Count == 0) return double.MaxValue;
            return Math.Max(0, (m_Timers.Min(t => t.m_Due) - DateTime.UtcNow).TotalMilliseconds);
        }
    }

    public class DispatcherTimer
    {
        internal DateTime m_Due;
        private readonly Dispatcher m_Dispatcher = Dispatcher.UI;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            m_Due = DateTime.UtcNow + Interval;
            if (!IsEnabled) m_Dispatcher.m_Timers.Add(this);
            IsEnabled = true;
        }

        public void Stop()
        {
            if (IsEnabled) m_Dispatcher.m_Timers.Remove(this);
            IsEnabled = false;
        }

        internal void RaiseTick() { if (Tick != null) Tick(this, EventArgs.Empty); }
    }

    // Posts to the UI queue, so that WebClient's events arrive on the UI thread as on the phone; counts the
    // asynchronous operations in flight so that the emulator knows when the app is idle.
    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private static int s_iPending;
        private readonly Dispatcher m_Dispatcher = Dispatcher.UI;

        internal static int Pending { get { return Volatile.Read(ref s_iPending); } }
        internal static void Begin() { Interlocked.Increment(ref s_iPending); }
        internal static void Reset() { Volatile.Write(ref s_iPending, 0); }
        internal static void End() { Interlocked.Decrement(ref s_iPending); }

        public override void Post(SendOrPostCallback d, object state) { m_Dispatcher.BeginInvoke(() => d(state)); }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (m_Dispatcher.CheckAccess()) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                m_Dispatcher.BeginInvoke(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override void OperationStarted() { Begin(); }
        public override void OperationCompleted() { End(); }
        public override SynchronizationContext CreateCopy() { return this; }
    }
}
