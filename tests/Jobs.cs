/*
 * Job methods for the tests: one logs through an injected logger, one does nothing and one throws.
 */
using System;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace Aldavo.Labs.Services.BackgroundWorker.Tests
{
    public class Jobs
    {
        private readonly ILogger<Jobs> _logger;

        public Jobs(ILogger<Jobs> logger)
        {
            _logger = logger;
        }

        public void Write(string text) => _logger.LogInformation("Job says {Text}", text);

        public static void Nothing()
        {
        }

        /// <summary>
        /// With zero retry attempts, the exception sends the job straight to Failed instead of a
        /// retry schedule.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public static void Fail() => throw new InvalidOperationException("failed on purpose");
    }
}
