/*
 * Collects the worker's settings: dashboard defaults, SQL Server connection parts, a machine name
 * for each process, and the development check that changes worker names.
 */
using System;

namespace Aldavo.Labs.Services.BackgroundWorker
{
    internal static class Constants
    {
        public const string DashboardTitle = "Aldavo Background Worker";
        public const string DashboardRoute = "/background/jobs";
        public const string AdminProductionUserName = "aldavo-admin";
        public const string AdminProductionPassword = "<DASHBOARD_PASSWORD>";
        public const string AdminDevelopmentUserName = "admin";
        public const string AdminDevelopmentPassword = "admin";

        public const string DbDataSource = "sqlhost01.example";
        public const string DbCatalog = "BackgroundJobs";
        public const string DbUser = "Worker";
        public const string DbPassword = "<DB_PASSWORD>";

        private static string? _machineName;
        /// <summary>
        /// Built once and then cached. The appended GUID gives two processes on one host different
        /// names, e.g. "host01.&lt;guid&gt;".
        /// </summary>
        public static string MachineName => _machineName ??= $"{Environment.MachineName}.{Guid.NewGuid()}";

        public static bool IsDevelopment =>
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";

        /// <summary>
        /// In Development, "Mail" becomes "Mail_Dev", so development and production jobs use
        /// separate queues.
        /// </summary>
        public static string GetWorkerName(string workerName) => IsDevelopment ? $"{workerName}_Dev" : workerName;
    }
}
