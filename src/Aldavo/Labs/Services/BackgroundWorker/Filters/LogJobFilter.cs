/*
 * Writes a Serilog entry at each stage of a Hangfire job's life: creation on the client, state
 * election and application, and execution on the server. Startup registers one instance with the
 * global configuration, so it sees jobs on every queue. It only logs and never changes a job or
 * its state.
 */
using System;
using Hangfire.Client;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Aldavo.Labs.Services.BackgroundWorker.Filters
{
    class LogJobFilter : IClientFilter, IServerFilter, IElectStateFilter, IApplyStateFilter
    {
        readonly ILogger _logger;

        /// <summary>
        /// GetRequiredService throws if no Serilog ILogger is registered, so the logger must be in
        /// the container before Hangfire builds its configuration.
        /// </summary>
        public LogJobFilter(IServiceProvider provider)
        {
            _logger = provider.GetRequiredService<ILogger>();
        }

        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            _logger.Information($"Job {context.BackgroundJob.Id} state was changed " +
                                $"from {context.OldStateName} to {context.NewState.Name}");
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            _logger.Information($"Job {context.BackgroundJob.Id} state {context.OldStateName} was unapplied");
        }

        public void OnCreating(CreatingContext filterContext)
        {
            _logger.Information("Creating a Job based on Method " + filterContext.Job.Method.Name + "...");
        }

        /// <summary>
        /// The null-conditional operator keeps this log call from throwing when creation produced
        /// no job.
        /// </summary>
        public void OnCreated(CreatedContext filterContext)
        {
            _logger.Information($"Job based on Method {filterContext.Job.Method.Name} " +
                                $"has been created with id {filterContext.BackgroundJob?.Id}");
        }

        public void OnStateElection(ElectStateContext context)
        {
            // Only elections toward Failed are logged, at Error level and with the exception
            // attached. Every other candidate state passes without a log entry.
            if (context.CandidateState is FailedState failedState)
                _logger.Error(failedState.Exception, "Job " + context.BackgroundJob.Id + " has been failed to an exception");
        }

        public void OnPerforming(PerformingContext filterContext)
        {
            _logger.Information("Start performing Job " + filterContext.BackgroundJob.Id);
        }

        public void OnPerformed(PerformedContext filterContext)
        {
            _logger.Information("Job " + filterContext.BackgroundJob.Id + " has been performed");
        }
    }
}
