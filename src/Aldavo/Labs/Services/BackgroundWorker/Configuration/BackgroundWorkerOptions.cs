/*
 * Holds the dashboard settings that UseBackgroundWorkerDashboard reads: a route, a title and two
 * credential pairs, one of which is picked by environment and turned into a basic-authentication
 * filter. Defaults come from Constants, and the configureOptions callback can replace them.
 */
namespace Aldavo.Labs.Services.BackgroundWorker.Configuration
{
    public class DashboardCredentials
    {
        public readonly string UserName;
        public readonly string Password;
        
        public DashboardCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        /// <summary>
        /// Builds a new filter on each call, and Startup wraps it in a one-element array as the
        /// dashboard's only authorization check.
        /// </summary>
        public HangfireBasicAuthenticationFilter.HangfireCustomBasicAuthenticationFilter ToHangfireCredentials() =>
            new HangfireBasicAuthenticationFilter.HangfireCustomBasicAuthenticationFilter
            {
                User = UserName,
                Pass = Password 
            };
    }

    public class BackgroundWorkerOptions
    {
        public string DashboardRoute { get; set; } = Constants.DashboardRoute;
        public string DashboardTitle { get; set; } = Constants.DashboardTitle;

        public DashboardCredentials ProductionCredentials { get; set; } = new DashboardCredentials(
            Constants.AdminProductionUserName, 
            Constants.AdminProductionPassword);

        public DashboardCredentials DevelopmentCredentials { get; set; } = new DashboardCredentials(
            Constants.AdminDevelopmentUserName, 
            Constants.AdminDevelopmentPassword);
    }
}
