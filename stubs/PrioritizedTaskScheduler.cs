// Stand-in for the host framework's prioritized task scheduling: one priority, and every task on
// a thread of its own so that tasks run side by side.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Core
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Lets the task run on without being awaited.
        /// </summary>
        public static void IgnoreAwait(Task task)
        {
        }
    }

    public static class AsyncTaskPriorityHelpers
    {
        public static int WorkerNormalOrInheritedPriority => 0;
    }

    /// <summary>
    /// Counts its users; the release of the last one cancels the schedulers' token, and the next
    /// initialization starts a new manager.
    /// </summary>
    public sealed class PrioritizedTaskSchedulerManager
    {
        private static readonly object _lock = new object();
        private static PrioritizedTaskSchedulerManager _instance;
        private static int _refCount;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public static PrioritizedTaskSchedulerManager InitializeManager()
        {
            lock (_lock)
            {
                if (_refCount++ == 0)
                {
                    _instance = new PrioritizedTaskSchedulerManager();
                }
                return _instance;
            }
        }

        public static void ReleaseManager()
        {
            lock (_lock)
            {
                if (--_refCount == 0)
                {
                    _instance._cancellation.Cancel();
                    _instance = null;
                }
            }
        }

        public PrioritizedTaskScheduler GetTaskScheduler(int priority, string name)
        {
            return new PrioritizedTaskScheduler(_cancellation.Token);
        }
    }

    public sealed class PrioritizedTaskScheduler : TaskScheduler
    {
        internal PrioritizedTaskScheduler(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }

        protected override void QueueTask(Task task)
        {
            new Thread(() => TryExecuteTask(task)) { IsBackground = true }.Start();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return Enumerable.Empty<Task>();
        }
    }
}
