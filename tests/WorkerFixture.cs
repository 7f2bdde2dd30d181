/*
 * Starts one test-server app, shared by every test in the worker collection, with the background
 * worker on in-memory storage. Its Serilog logger writes to the fixture itself, so every log event
 * lands in LogEvents. Static helpers read job state from the global JobStorage, poll until a
 * condition holds, and send GETs with optional Basic credentials.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Aldavo.Labs.Services.BackgroundWorker.Tests
{
    /// <summary>
    /// One app for the whole run, as a host joins the library: Hangfire's state is global, so
    /// AddBackgroundWorker is called once. SQL Server can't be had here; Hangfire.InMemory stands in.
    /// </summary>
    public class WorkerFixture : IAsyncLifetime, ILogEventSink
    {
        public const string ConnectionString = "Data Source=localhost;Initial Catalog=BackgroundJobs;User ID=Worker;Password=test";

        /// <summary>
        /// It is concurrent because Emit runs on Hangfire worker threads while tests read the
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<LogEvent> LogEvents = new ConcurrentQueue<LogEvent>();
        public WebApplication App { get; private set; } = null!;
        public HttpClient Client { get; private set; } = null!;

        public void Emit(LogEvent logEvent) => LogEvents.Enqueue(logEvent);

        public async Task InitializeAsync()
        {
            // This must be set before CreateBuilder so the host reads Development, which the
            // expected pool, queue names and dashboard credentials depend on. It changes the whole
            // process's environment.
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            builder.Services.AddSingleton<ILogger>(new LoggerConfiguration().WriteTo.Sink(this).CreateLogger());
            builder.Services.AddBackgroundWorker("Billing.Api", ConnectionString,
                hangfire => hangfire.UseInMemoryStorage(),
                server =>
                {
                    // A one-second poll lets the two-second scheduled job move to the queue within
                    // a few seconds.
                    server.SchedulePollingInterval = TimeSpan.FromSeconds(1);
                    // WorkerTests expects this count to override the worker's own setting.
                    server.WorkerCount = 2;
                });

            App = builder.Build();
            App.UseBackgroundWorkerDashboard();
            await App.StartAsync();
            Client = App.GetTestClient();
        }

        public async Task DisposeAsync() => await App.DisposeAsync();

        /// <summary>
        /// Each access opens a new connection that the caller must dispose.
        /// </summary>
        public static IStorageConnection Connection => JobStorage.Current.GetConnection();

        public static string? StateOf(string jobId)
        {
            using var connection = Connection;
            // This is null when the job has no state data.
            return connection.GetStateData(jobId)?.Name;
        }

        public static async Task WaitFor(Func<bool> done)
        {
            // It polls up to 200 times, 100 ms apart, which is about 20 seconds. The final check
            // then fails the test if the condition still does not hold.
            for (var i = 0; i < 200 && !done(); i++)
                await Task.Delay(100);
            Assert.True(done(), "timed out");
        }

        public static async Task<HttpResponseMessage> Get(HttpClient client, string route, string? user, string? password)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, route);
            // The header is only added when both values are given, so (null, null) sends a request
            // with no credentials.
            if (user != null && password != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
            return await client.SendAsync(request);
        }
    }

    /// <summary>
    /// Ties WorkerFixture to every test class marked with this name, which all share one instance.
    /// </summary>
    [CollectionDefinition(Name)]
    public class WorkerCollection : ICollectionFixture<WorkerFixture>
    {
        public const string Name = "worker";
    }
}
