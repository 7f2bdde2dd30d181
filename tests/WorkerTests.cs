/*
 * Exercises IBackgroundWorker against the shared fixture app. Each test starts or creates jobs,
 * then uses WaitFor with StateOf to poll Hangfire's global storage until the expected state
 * appears. Some tests also read job parameters, history, monitoring data, the fixture's captured
 * Serilog events or the dashboard page. One test builds a separate container and restores
 * JobStorage.Current afterward, so the shared app keeps its storage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Aldavo.Labs.Services.BackgroundWorker.Service;
using Hangfire;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Xunit;
using static Aldavo.Labs.Services.BackgroundWorker.Tests.WorkerFixture;

namespace Aldavo.Labs.Services.BackgroundWorker.Tests
{
    [Collection(WorkerCollection.Name)]
    public class WorkerTests
    {
        /// <summary>
        /// These are the queue names the tests expect for the app registered as Billing.Api in
        /// Development.
        /// </summary>
        private const string DefaultQueue = "billingapi_dev_default";
        private const string CriticalQueue = "billingapi_dev_critical";

        private readonly WorkerFixture _fixture;
        private readonly IBackgroundWorker _worker;

        public WorkerTests(WorkerFixture fixture)
        {
            _fixture = fixture;
            // The worker comes from the fixture app's container, so jobs get its pool and queues.
            _worker = fixture.App.Services.GetRequiredService<IBackgroundWorker>();
        }

        [Fact]
        public async Task Server_listens_on_the_workers_two_queues_with_configureServer_winning()
        {
            var monitoring = JobStorage.Current.GetMonitoringApi();
            // The server may not have announced itself yet right after start, so the test waits
            // for at least one.
            await WaitFor(() => monitoring.Servers().Count > 0);

            var server = Assert.Single(monitoring.Servers());
            // The order matters here: default first, then critical.
            Assert.Equal(new[] { DefaultQueue, CriticalQueue }, server.Queues);
            Assert.Equal(2, server.WorkersCount);
        }

        [Fact]
        public async Task Enqueued_job_succeeds_with_pool_and_default_queue_recorded()
        {
            var id = _worker.Enqueue(() => Jobs.Nothing());

            await WaitFor(() => StateOf(id) == SucceededState.StateName);
            using var connection = Connection;
            // Job parameters are stored as JSON, so string values come back with surrounding
            // quotes.
            Assert.Equal("\"Billing.Api_Dev\"", connection.GetJobParameter(id, "Pool"));
            Assert.Equal($"\"{DefaultQueue}\"", connection.GetJobParameter(id, "Queue"));
        }

        [Fact]
        public async Task Scheduled_job_waits_then_runs()
        {
            var id = _worker.Schedule(() => Jobs.Nothing(), TimeSpan.FromSeconds(2));

            // This is checked before the two seconds pass, while the job still waits in Scheduled.
            Assert.Equal(ScheduledState.StateName, StateOf(id));
            await WaitFor(() => StateOf(id) == SucceededState.StateName);
        }

        [Fact]
        public void Delete_from_a_state_the_job_is_not_in_returns_false()
        {
            // A one-hour delay keeps the job in Scheduled for the whole test.
            var id = _worker.Schedule(() => Jobs.Nothing(), TimeSpan.FromHours(1));

            // When an expected state is given, Delete changes the job only if it is in that state.
            // Otherwise it returns false and leaves the state alone.
            Assert.False(_worker.Delete(id, EnqueuedState.StateName));
            Assert.Equal(ScheduledState.StateName, StateOf(id));
            Assert.True(_worker.Delete(id, ScheduledState.StateName));
            Assert.Equal(DeletedState.StateName, StateOf(id));
        }

        [Fact]
        public async Task Requeued_job_goes_back_to_the_queue_it_was_created_on()
        {
            // The job is created outside the worker, on the critical queue, so a requeue to the
            // default queue would be detectable.
            var id = new BackgroundJobClient().Create(() => Jobs.Nothing(), new EnqueuedState(CriticalQueue));
            await WaitFor(() => StateOf(id) == SucceededState.StateName);

            // With no expected state, Delete also works on a job that already succeeded.
            Assert.True(_worker.Delete(id));
            Assert.Equal(DeletedState.StateName, StateOf(id));
            Assert.True(_worker.Requeue(id));
            await WaitFor(() => StateOf(id) == SucceededState.StateName);

            // History runs newest first; the requeue's default candidate is kept there as traversed.
            var requeued = JobStorage.Current.GetMonitoringApi().JobDetails(id).History
                .First(h => h.StateName == EnqueuedState.StateName);
            // The test expects the original critical queue, not the default queue.
            Assert.Equal(CriticalQueue, requeued.Data["Queue"]);
        }

        [Fact]
        public async Task Job_lifecycle_and_failure_reach_the_containers_serilog_logger()
        {
            // Fail has no retries, so one run ends in Failed.
            var id = _worker.Enqueue(() => Jobs.Fail());
            await WaitFor(() => StateOf(id) == FailedState.StateName);

            // These are Hangfire's own lifecycle messages, captured through the fixture's sink.
            var messages = _fixture.LogEvents.Select(e => e.RenderMessage()).ToList();
            Assert.Contains("Creating a Job based on Method Fail...", messages);
            Assert.Contains($"Job based on Method Fail has been created with id {id}", messages);
            Assert.Contains($"Start performing Job {id}", messages);
            Assert.Contains($"Job {id} state was changed from Processing to Failed", messages);
            // Exactly one error event must mention this job id, and it must carry the thrown
            // exception.
            var error = Assert.Single(_fixture.LogEvents, e => e.Level == LogEventLevel.Error && e.RenderMessage().Contains(id));
            Assert.Equal("failed on purpose", error.Exception?.Message);
        }

        [Fact]
        public void Building_the_configuration_without_a_serilog_logger_throws()
        {
            // Resolving the configuration in a fresh container may replace the global storage, so
            // the finally block restores it for the other tests.
            var storage = JobStorage.Current;
            try
            {
                var provider = new ServiceCollection()
                    .AddBackgroundWorker("Other", ConnectionString)
                    .BuildServiceProvider();

                // This container has no Serilog ILogger, so resolving the configuration must
                // throw.
                Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IGlobalConfiguration>());
            }
            finally
            {
                JobStorage.Current = storage;
            }
        }

        [Fact]
        public async Task What_a_job_logs_shows_on_its_dashboard_page()
        {
            // The generic form resolves Jobs from the container, so its logger is injected while
            // the job runs.
            var id = _worker.Enqueue<Jobs>(jobs => jobs.Write("hello from the console"));
            await WaitFor(() => StateOf(id) == SucceededState.StateName);

            // This is the job's details page under the default dashboard route. What the job
            // logged while it ran is written to its console there.
            var page = await Get(_fixture.Client, $"/background/jobs/jobs/details/{id}", "admin", "admin");
            Assert.Contains("Job says hello from the console", await page.Content.ReadAsStringAsync());
        }
    }
}
