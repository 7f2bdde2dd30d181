/*
 * Exposes Hangfire's static BackgroundJob calls through an injectable interface, so callers can
 * create, schedule, delete and requeue jobs without calling the static API directly. Each method
 * passes its arguments on unchanged and returns Hangfire's result. Jobs created here still go
 * through the global filters, so PoolQueueFilter puts them on the worker's default queue.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Hangfire;

namespace Aldavo.Labs.Services.BackgroundWorker.Service
{
    /// <summary>
    /// Expression arguments are recorded as a method and its arguments, not run here. The generic
    /// forms name a type T, and an instance of T is created when a server performs the job.
    /// </summary>
    public interface IBackgroundWorker
    {
        string Enqueue(Expression<Action> methodCall);
        string Enqueue(Expression<Func<Task>> methodCall);
        string Enqueue<T>(Expression<Action<T>> methodCall);
        string Enqueue<T>(Expression<Func<T, Task>> methodCall);

        string Schedule(Expression<Action> methodCall, TimeSpan delay);
        string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay);
        string Schedule(Expression<Action> methodCall, DateTimeOffset enqueueAt);
        string Schedule(Expression<Func<Task>> methodCall, DateTimeOffset enqueueAt);

        string Schedule<T>(Expression<Action<T>> methodCall, TimeSpan delay);
        string Schedule<T>(Expression<Func<T, Task>> methodCall, TimeSpan delay);
        string Schedule<T>(Expression<Action<T>> methodCall, DateTimeOffset enqueueAt);
        string Schedule<T>(Expression<Func<T, Task>> methodCall, DateTimeOffset enqueueAt);

        bool Delete(string jobId);
        bool Delete(string jobId, string fromState);
        bool Requeue(string jobId);
        bool Requeue(string jobId, string fromState);
    }
    
    public class BackgroundWorker : IBackgroundWorker
    {
        /// <summary>
        /// Delete and Requeue return false when the state change is not applied. The fromState
        /// forms act only if the job is currently in that state.
        /// </summary>
        public bool Delete(string jobId) => BackgroundJob.Delete(jobId);
        public bool Delete(string jobId, string fromState) => BackgroundJob.Delete(jobId, fromState);
        /// <summary>
        /// Returns the new job's id, which Delete and Requeue accept.
        /// </summary>
        public string Enqueue(Expression<Func<Task>> methodCall) => BackgroundJob.Enqueue(methodCall);
        public string Enqueue<T>(Expression<Action<T>> methodCall) => BackgroundJob.Enqueue(methodCall);
        public string Enqueue(Expression<Action> methodCall) => BackgroundJob.Enqueue(methodCall);
        public string Enqueue<T>(Expression<Func<T, Task>> methodCall) => BackgroundJob.Enqueue(methodCall);
        public bool Requeue(string jobId) => BackgroundJob.Requeue(jobId);
        public bool Requeue(string jobId, string fromState) => BackgroundJob.Requeue(jobId, fromState);

        /// <summary>
        /// Scheduled jobs wait in the Scheduled state until the server's 15-second schedule poll
        /// moves them to Enqueued, so a job can start up to that interval late.
        /// </summary>
        public string Schedule(Expression<Action> methodCall, TimeSpan delay) => 
            BackgroundJob.Schedule(methodCall, delay);

        public string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay) => 
            BackgroundJob.Schedule(methodCall, delay);

        public string Schedule(Expression<Action> methodCall, DateTimeOffset enqueueAt) => 
            BackgroundJob.Schedule(methodCall, enqueueAt);

        public string Schedule(Expression<Func<Task>> methodCall, DateTimeOffset enqueueAt) => 
            BackgroundJob.Schedule(methodCall, enqueueAt);

        public string Schedule<T>(Expression<Action<T>> methodCall, TimeSpan delay) => 
            BackgroundJob.Schedule(methodCall, delay);

        public string Schedule<T>(Expression<Func<T, Task>> methodCall, TimeSpan delay) => 
            BackgroundJob.Schedule(methodCall, delay);

        public string Schedule<T>(Expression<Action<T>> methodCall, DateTimeOffset enqueueAt) => 
            BackgroundJob.Schedule(methodCall, enqueueAt);

        public string Schedule<T>(Expression<Func<T, Task>> methodCall, DateTimeOffset enqueueAt) => 
            BackgroundJob.Schedule(methodCall, enqueueAt);
    }
}
