// Stand-in for the Hangfire.Console.Extensions package, which no registry here serves: only the
// member that this project calls.
using System;
using System.Threading;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Hangfire.Console.Extensions
{
    public static class HangfireConsoleExtensions
    {
        /// <summary>
        /// What a job writes through Microsoft.Extensions.Logging while it is performed also goes to
        /// that job's Hangfire console.
        /// </summary>
        public static IServiceCollection AddHangfireConsoleExtensions(this IServiceCollection services)
        {
            GlobalJobFilters.Filters.Add(new JobConsoleFilter());
            services.AddSingleton<ILoggerProvider, JobConsoleLoggerProvider>();
            return services;
        }
    }

    /// <summary>
    /// Holds the context of the job being performed on the current flow.
    /// </summary>
    internal class JobConsoleFilter : IServerFilter
    {
        internal static readonly AsyncLocal<PerformContext?> Current = new AsyncLocal<PerformContext?>();

        public void OnPerforming(PerformingContext filterContext) => Current.Value = filterContext;

        public void OnPerformed(PerformedContext filterContext) => Current.Value = null;
    }

    internal class JobConsoleLoggerProvider : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && JobConsoleFilter.Current.Value != null;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            var context = JobConsoleFilter.Current.Value;
            if (context == null || logLevel == LogLevel.None)
                return;

            context.WriteLine(formatter(state, exception));
            if (exception != null)
                context.WriteLine(exception.ToString());
        }

        public void Dispose()
        {
        }
    }
}
