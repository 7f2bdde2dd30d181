using Microsoft.Extensions.Logging;

namespace Example
{
    /// <summary>
    /// Writes its text to the app's output and, through the console extensions, to the job's console.
    /// </summary>
    public class EchoJob
    {
        private readonly ILogger<EchoJob> _logger;

        public EchoJob(ILogger<EchoJob> logger)
        {
            _logger = logger;
        }

        public void Write(string text) => _logger.LogInformation("Echo: {Text}", text);
    }
}
