/*
 * Wires the background worker into an ASP.NET Core app. AddBackgroundWorker registers Hangfire
 * storage, filters, a job server and IBackgroundWorker, and UseBackgroundWorkerDashboard mounts
 * the dashboard with basic authentication that depends on the environment. One worker name runs
 * through everything, becoming the SQL application name, the pool parameter, the server name and
 * the two queues the server reads.
 */
using System;
using Hangfire;
using Hangfire.Console;
using Hangfire.Console.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Aldavo.Labs.Services.BackgroundWorker.Configuration;
using Aldavo.Labs.Services.BackgroundWorker.Extensions;
using Aldavo.Labs.Services.BackgroundWorker.Filters;
using Aldavo.Labs.Services.BackgroundWorker.Helpers;
using Aldavo.Labs.Services.BackgroundWorker.Service;
using Serilog;

namespace Aldavo.Labs.Services.BackgroundWorker
{
    public static class Startup
    {
        /// <summary>
        /// Initialize Hangfire Dashboard at the provided Route
        /// </summary>
        public static IApplicationBuilder UseBackgroundWorkerDashboard(this IApplicationBuilder builder) => 
            builder.UseBackgroundWorkerDashboard(null, null);

        /// <summary>
        /// Initialize Hangfire Dashboard at the provided Route
        /// </summary>
        public static IApplicationBuilder UseBackgroundWorkerDashboard
            (this IApplicationBuilder builder,
            Action<BackgroundWorkerOptions>? configureOptions,
            Action<DashboardOptions>? configureDashboard)
        {
            var options = new BackgroundWorkerOptions();
            // Runs before the dashboard options are built, so a changed title, route or credential
            // pair takes effect.
            configureOptions?.Invoke(options);

            var dashboardOptions = new DashboardOptions
            {
                DashboardTitle = options.DashboardTitle,
                DisplayStorageConnectionString = false
            };

            // Credentials are attached only for a WebApplication, whose environment picks the
            // pair. For any other builder, Hangfire's default authorization stays in place.
            if (builder is WebApplication webApp)
            {
                var credentials = webApp.Environment.IsDevelopment()
                    ? options.DevelopmentCredentials
                    : options.ProductionCredentials;
                dashboardOptions.Authorization = new[] { credentials.ToHangfireCredentials() };
            }

            // Runs last, so it can replace the title or the authorization set above.
            configureDashboard?.Invoke(dashboardOptions);
            return builder.UseHangfireDashboard(options.DashboardRoute, dashboardOptions);
        }
        
        
        public static IServiceCollection AddBackgroundWorker(this IServiceCollection services, string workerName)
        {
            // Builds the connection string entirely from Constants, then hands off to the explicit
            // overload.
            var connectionStringBuilder = new SqlConnectionStringBuilder
            {
                DataSource = Constants.DbDataSource,
                InitialCatalog = Constants.DbCatalog,
                UserID = Constants.DbUser,
                Password = Constants.DbPassword
            };

            return services.AddBackgroundWorker(
                workerName,
                connectionStringBuilder.ConnectionString
            );
        }

        public static IServiceCollection AddBackgroundWorker(
            this IServiceCollection services, string workerName, string connectionString) =>
            services.AddBackgroundWorker(workerName, connectionString, null, null);

        public static IServiceCollection AddBackgroundWorker(this IServiceCollection services,
            string workerName, string connectionString,
            Action<IGlobalConfiguration>? configureHangfire,
            Action<BackgroundJobServerOptions>? configureServer)
        {
            // "Mail" in Development becomes "Mail_Dev", with queues "mail_dev_default" and
            // "mail_dev_critical". The filter and the server both need these same values, or jobs
            // would land on queues the server does not read.
            var applicationWorkerName = Constants.GetWorkerName(workerName);
            var queues = QueueName.GetDefaultQueues(applicationWorkerName);
            
            // The provider overload lets LogJobFilter resolve its logger from the container.
            // configureHangfire runs after the built-in setup, so it can add filters or override
            // storage.
            services.AddHangfire((provider, options) =>
            {
                options
                    .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
                    .UseSimpleAssemblyNameTypeSerializer()
                    .UseRecommendedSerializerSettings()
                    .UseSqlServerStorage(applicationWorkerName, connectionString)
                    .UseFilter(new LogJobFilter(provider))
                    .UseFilter(new PoolQueueFilter(queues, applicationWorkerName))
                    .UseConsole();

                configureHangfire?.Invoke(options);
            });

            services.AddHangfireServer(options =>
            {
                options.HeartbeatInterval = TimeSpan.FromSeconds(30);
                // The server fetches only from this worker's two queues, which match
                // PoolQueueFilter's eligible list.
                options.Queues = queues;
                options.SchedulePollingInterval = TimeSpan.FromSeconds(15);
                options.ServerCheckInterval = TimeSpan.FromMinutes(5);
                // Produces e.g. "host.<guid>_Mail_Dev_Workers".
                options.ServerName = Constants.MachineName + "_" + applicationWorkerName + "_Workers";
                // A server with no heartbeat for five minutes is removed at the next five-minute
                // server check.
                options.ServerTimeout = TimeSpan.FromMinutes(5);
                options.ShutdownTimeout = TimeSpan.FromSeconds(15);
                // Up to five jobs run at once in this process. configureServer runs afterwards and
                // may change any of these values.
                options.WorkerCount = 5;
                configureServer?.Invoke(options);
            });

            services.AddHangfireConsoleExtensions();
            // Transient is enough because the class holds no state.
            services.AddTransient<IBackgroundWorker, Service.BackgroundWorker>();

            return services;
        }
    }
}
