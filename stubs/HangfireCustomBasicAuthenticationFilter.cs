// Stand-in for the HangfireBasicAuthenticationFilter package, which no registry here serves:
// only the members that this project calls.
using System;
using System.Text;
using Hangfire.Dashboard;

namespace HangfireBasicAuthenticationFilter
{
    /// <summary>
    /// Lets a dashboard request through only when its Authorization header is Basic with exactly
    /// User:Pass; any other request gets 401 with a Basic challenge, so a browser asks for them.
    /// </summary>
    public class HangfireCustomBasicAuthenticationFilter : IDashboardAuthorizationFilter
    {
        public string User { get; set; } = "";
        public string Pass { get; set; } = "";

        public bool Authorize(DashboardContext context)
        {
            var httpContext = context.GetHttpContext();
            string header = httpContext.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && Decode(header.Substring(6)) == $"{User}:{Pass}")
                return true;

            httpContext.Response.StatusCode = 401;
            httpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"Hangfire Dashboard\"";
            return false;
        }

        private static string? Decode(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
