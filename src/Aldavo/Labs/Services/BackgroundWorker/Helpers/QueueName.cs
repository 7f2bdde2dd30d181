/*
 * Turns worker names into queue names made only of lowercase letters, digits, underscores and
 * hyphens. For example, "Mail_Dev" yields "mail_dev_default" and "mail_dev_critical".
 */
using System;
using System.Text.RegularExpressions;

namespace Aldavo.Labs.Services.BackgroundWorker.Helpers
{
    internal static class QueueName
    {
        private static readonly Regex InvalidCharRegex = new Regex("[^a-z0-9_\\-]");

        internal static string ToSafeQueueName(string queue) => InvalidCharRegex.Replace(queue.ToLower(), "");

        internal static string[] GetDefaultQueues(string workerName) => new[]
        {
            ToSafeQueueName($"{workerName}_default"),
            ToSafeQueueName($"{workerName}_critical"),
        };
    }
}
