/*
 * Minimal hosted service whose only work is to log a start message when the host starts it.
 * Stopping does nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace Watchdog.App
{
    internal class WatchdogService : IHostedService
    {
        // Кожен клас отримує свій ILogger.
        // Microsoft автоматично закидає його через DI.
        // Не потрібно писати new Logger — тоді руйнується архітектура.
        protected readonly ILogger<WatchdogService> _logger;

        public WatchdogService(ILogger<WatchdogService> logger)
        {
            _logger = logger;
        }

        #region IHostedService Implementation

        /// <summary>
        /// Returns an already completed task, so the host moves straight on to the next registered
        /// service.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Watchdog запущено.");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        #endregion IHostedService Implementation
    }
}
