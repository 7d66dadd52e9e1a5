using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Brimeto.RefMan.Tests
{
    /// <summary>
    /// Runs a job in a task on a scheduler that executes every queued task on the calling thread
    /// until none is left. Process() and ContinueWith take TaskScheduler.Current, so the whole
    /// pipeline stays on the thread that owns its dispatcher objects (Mono's Dispatcher.Invoke from
    /// another thread does not work).
    /// </summary>
    internal sealed class OneThread : TaskScheduler
    {
        private readonly Queue<Task> queue = new Queue<Task>();

        protected override void QueueTask(Task task) => queue.Enqueue(task);
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
        protected override IEnumerable<Task> GetScheduledTasks() => queue.ToArray();

        public static void Run(Action job)
        {
            // On Mono, DispatcherObject.Dispatcher stays null until this is read on the thread.
            _ = Dispatcher.CurrentDispatcher;
            var scheduler = new OneThread();
            var task = Task.Factory.StartNew(job, CancellationToken.None, TaskCreationOptions.None, scheduler);
            while (scheduler.queue.Count > 0)
                scheduler.TryExecuteTask(scheduler.queue.Dequeue());
            task.GetAwaiter().GetResult();
        }
    }
}
