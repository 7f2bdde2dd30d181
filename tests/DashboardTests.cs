/*
 * Checks the dashboard's Basic-auth gate and its route and title. The first test uses the shared
 * fixture app in Development. The second builds its own Production app with overridden options.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Aldavo.Labs.Services.BackgroundWorker.Configuration;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Xunit;
using static Aldavo.Labs.Services.BackgroundWorker.Tests.WorkerFixture;

namespace Aldavo.Labs.Services.BackgroundWorker.Tests
{
    /// <summary>
    /// The fixture app and Hangfire's global state are shared with WorkerTests, and tests in one
    /// collection run one at a time.
    /// </summary>
    [Collection(WorkerCollection.Name)]
    public class DashboardTests
    {
        private readonly WorkerFixture _fixture;

        public DashboardTests(WorkerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task Development_credentials_open_the_dashboard_and_others_get_a_challenge()
        {
            // Each pair must be refused: no Authorization header at all, a wrong password, and a
            // wrong user name.
            foreach (var (user, password) in new[] { (null, null), ("admin", "wrong"), ("aldavo-admin", "admin") })
            {
                var denied = await Get(_fixture.Client, "/background/jobs", user, password);
                Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
                // The challenge header is what makes a browser prompt for credentials.
                Assert.StartsWith("Basic", denied.Headers.WwwAuthenticate.ToString());
            }

            var page = await Get(_fixture.Client, "/background/jobs", "admin", "admin");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            // The test expects this default title in the page.
            Assert.Contains("Aldavo Background Worker", await page.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Outside_development_the_configured_production_credentials_route_and_title_are_used()
        {
            // This app gets no background worker registration, only the dashboard, so it can run
            // beside the fixture's app.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
            builder.WebHost.UseTestServer();
            // The storage comes from the fixture's configuration, which is global.
            builder.Services.AddHangfire(_ => { });
            await using var app = builder.Build();
            app.UseBackgroundWorkerDashboard(options =>
            {
                options.DashboardRoute = "/ops/jobs";
                options.DashboardTitle = "Ops Jobs";
                // Outside Development these credentials replace the development pair.
                options.ProductionCredentials = new DashboardCredentials("ops", "secret");
            }, null);
            await app.StartAsync();
            var client = app.GetTestClient();

            // The development pair that opens the fixture's dashboard is rejected here.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(client, "/ops/jobs", "admin", "admin")).StatusCode);
            // Valid credentials still get 404 on the default route, which shows the dashboard is
            // mapped only at the overridden route.
            Assert.Equal(HttpStatusCode.NotFound, (await Get(client, "/background/jobs", "ops", "secret")).StatusCode);
            var page = await Get(client, "/ops/jobs", "ops", "secret");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("Ops Jobs", await page.Content.ReadAsStringAsync());
        }
    }
}
