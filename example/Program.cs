/*
 * Hosts a web app that registers the background worker with a Serilog console logger and maps its
 * dashboard. Hangfire switches to in-memory storage when the UseInMemoryStorage setting is true.
 * Four HTTP endpoints enqueue, schedule, delete and requeue EchoJob runs through
 * IBackgroundWorker.
 */
using System;
using Aldavo.Labs.Services.BackgroundWorker;
using Aldavo.Labs.Services.BackgroundWorker.Service;
using Example;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

// LogJobFilter takes this logger from the container.
builder.Services.AddSingleton<ILogger>(new LoggerConfiguration().WriteTo.Console().CreateLogger());
// The last argument is the server-options callback that the tests use; here it is null.
builder.Services.AddBackgroundWorker("Example", builder.Configuration.GetConnectionString("BackgroundJobs")!,
    hangfire =>
    {
        // Stand-in for SQL Server, which these machines lack: replaces the SQL Server storage.
        if (builder.Configuration.GetValue<bool>("UseInMemoryStorage"))
            hangfire.UseInMemoryStorage();
    },
    null);

var app = builder.Build();
app.UseBackgroundWorkerDashboard();

// Both text and seconds bind from the query string, and the returned job id becomes the response
// body.
app.MapPost("/jobs", (IBackgroundWorker worker, string text) =>
    worker.Enqueue<EchoJob>(job => job.Write(text)));
app.MapPost("/jobs/scheduled", (IBackgroundWorker worker, string text, int seconds) =>
    worker.Schedule<EchoJob>(job => job.Write(text), TimeSpan.FromSeconds(seconds)));
// Delete and Requeue return a bool, so the response body is true or false.
app.MapDelete("/jobs/{id}", (IBackgroundWorker worker, string id) => worker.Delete(id));
app.MapPost("/jobs/{id}/requeue", (IBackgroundWorker worker, string id) => worker.Requeue(id));

app.Run();
