/*
 * Pins each job created under a worker to one of that worker's queues and records the worker's
 * pool name. OnCreating stores the chosen queue as a job parameter. OnStateElection then moves
 * every Enqueued candidate back onto that stored queue, so scheduled or retried jobs land on a
 * queue this server reads.
 */
using System;
using System.Linq;
using Hangfire.Client;
using Hangfire.States;

namespace Aldavo.Labs.Services.BackgroundWorker.Filters
{
    public class PoolQueueFilter : IClientFilter, IElectStateFilter
    {
        private readonly string[] _eligibleQueue;
        private readonly string _pool;

        /// <summary>
        /// With queues ["mail_default", "mail_critical"] this is "mail_default"; an empty list
        /// yields "default".
        /// </summary>
        private string DefaultQueue =>
            _eligibleQueue.FirstOrDefault(q => q.Contains("default")) ??
            _eligibleQueue.FirstOrDefault() ?? 
            "default";

        private const string QueueParameterName = "Queue";
        private const string PoolParameterName = "Pool";

        public PoolQueueFilter(string[] eligibleQueue, string pool)
        {
            _eligibleQueue = eligibleQueue;
            _pool = pool;
        }

        public void OnCreating(CreatingContext filterContext)
        {
            filterContext.SetJobParameter(PoolParameterName, _pool);

            var queue = filterContext.InitialState is EnqueuedState state ? state.Queue : null;
            // A plain Enqueue asks for "default", which is not eligible, and a scheduled job has
            // no EnqueuedState at all, so both get DefaultQueue.
            var queueName = string.IsNullOrEmpty(queue) || !_eligibleQueue.Contains(queue) ? DefaultQueue : queue;

            filterContext.SetJobParameter(QueueParameterName, queueName);
        }

        public void OnCreated(CreatedContext filterContext)
        {
        }

        public void OnStateElection(ElectStateContext context)
        {
            if (context.CandidateState.Name != EnqueuedState.StateName)
                return;

            var queueName = context.GetJobParameter<string>(QueueParameterName);
            if (string.IsNullOrEmpty(queueName))
                return;

            if (context.CandidateState is EnqueuedState state && state.Queue != queueName)
            {
                context.CandidateState = new EnqueuedState(queueName);
            }
        }
    }
}
