using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dazzle.Logger;

namespace Dazzle
{
    /// <summary>
    /// Runs queued jobs one after another on a background thread. A job that throws is traced and
    /// the next one runs.
    /// </summary>
    public sealed class BackgroundJobList
    {
        public static BackgroundJobList Instance { get; } = new BackgroundJobList();

        private readonly LinkedList<KeyValuePair<string, Action>> lowPriority = new LinkedList<KeyValuePair<string, Action>>();
        private Thread worker;

        private BackgroundJobList()
        {
        }

        /// <summary>
        /// Queues a job at the back of the low-priority queue. A queued job with the same key is
        /// taken out, so the key runs once, in its new place.
        /// </summary>
        public void AddToLowPriorityQueueOrReorder(string key, Action job)
        {
            lock (lowPriority)
            {
                var queued = lowPriority.FirstOrDefault(entry => entry.Key == key);
                if (queued.Key != null)
                    lowPriority.Remove(queued);
                lowPriority.AddLast(new KeyValuePair<string, Action>(key, job));
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "BackgroundJobList" };
                    worker.Start();
                }
                Monitor.Pulse(lowPriority);
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<string, Action> next;
                lock (lowPriority)
                {
                    while (lowPriority.Count == 0)
                        Monitor.Wait(lowPriority);
                    next = lowPriority.First.Value;
                    lowPriority.RemoveFirst();
                }
                try
                {
                    next.Value();
                }
                catch (Exception e)
                {
                    Tracer.Misc.Error(e, "Background job {0} failed", next.Key);
                }
            }
        }
    }
}
