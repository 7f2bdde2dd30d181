/*
 * Adds an overload that points Hangfire at SQL Server from a caller's connection string. It tags
 * every connection with the machine and worker name and applies fixed storage timeouts.
 */
using System;
using Hangfire;
using Hangfire.SqlServer;
using Microsoft.Data.SqlClient;

namespace Aldavo.Labs.Services.BackgroundWorker.Extensions
{
    static class GlobalConfigurationExtension
    {
        public static IGlobalConfiguration UseSqlServerStorage
            (this IGlobalConfiguration options, string workerName, string startingConnectionString)
        {
            // ApplicationName becomes e.g. "host.<guid>_Mail_Dev_Worker", which SQL Server shows
            // for each session, so a connection can be traced back to one process.
            var connectionStringBuilder = new SqlConnectionStringBuilder(startingConnectionString)
            {
                ApplicationName = $"{Constants.MachineName}_{workerName}_Worker",
                MultipleActiveResultSets = true,
                ApplicationIntent = ApplicationIntent.ReadWrite
            };
            
            // Hangfire calls this factory whenever storage needs a connection, and it opens a new
            // SqlConnection from the finished string each time.
            return options.UseSqlServerStorage(
                () => new SqlConnection(connectionStringBuilder.ConnectionString), 
                new SqlServerStorageOptions
                {
                    CommandBatchMaxTimeout = TimeSpan.FromMinutes(5),
                    QueuePollInterval = TimeSpan.FromSeconds(5),
                    UseRecommendedIsolationLevel = true,
                    SlidingInvisibilityTimeout = TimeSpan.FromMinutes(5),
                    DisableGlobalLocks = true
                });
        }
    }
}
