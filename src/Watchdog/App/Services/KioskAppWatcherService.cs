/*
 * Keeps the kiosk application running by checking once a second for a named system mutex that the
 * application is expected to hold. StartAsync runs RunAsync on a worker task under a linked token.
 * Pause, Resume and RestartKioskApp are called from outside and only set fields that the loop
 * reads on its next pass. While the mutex is missing, the loop counts down from the moment it
 * first noticed, starts the executable when the countdown ends, then waits for the mutex to
 * appear. Consecutive failed starts are counted and, when enabled, a threshold triggers a machine
 * reboot.
 */
using System.Diagnostics;
using Utilities;
using Watchdog.Configuration;

namespace Watchdog.App.Services;

public class KioskAppWatcherService : IHostedService, IDisposable
{
  private readonly ILogger<KioskAppWatcherService> _logger;
  private readonly SettingsConfigData _settingsConfig;

  private CancellationTokenSource? _cts;
  private Task? _backgroundTask;
  /// <summary>
  /// UTC moment the current absence was first seen. It is null while the mutex is present and right
  /// after every start attempt, so each attempt begins a fresh countdown.
  /// </summary>
  private DateTime? _mutexMissingSince;
  private DateTime? _pausedUntil;
  /// <summary>
  /// Volatile because RestartKioskApp sets this flag from a caller's thread while RunAsync reads
  /// and clears it on the worker.
  /// </summary>
  private volatile bool _restartRequested;
  private volatile bool _isFirstStart = true;
  /// <summary>
  /// Time left before the next launch attempt, clamped at zero, and null while no countdown runs.
  /// It is exposed so callers can read it as status.
  /// </summary>
  public TimeSpan? TimeToNextStart { get; private set; }
  /// <summary>
  /// Counts consecutive failed launches. Any successful launch resets it, and so does any pass that
  /// finds the mutex present.
  /// </summary>
  private int _failedStartsCount = 0;

  // Публічні властивості для статусу
  public bool IsPaused => _pausedUntil.HasValue && DateTime.UtcNow < _pausedUntil.Value;
  /// <summary>
  /// The pause is judged against UTC. Once the end time passes, IsPaused turns false without
  /// anything clearing _pausedUntil.
  /// </summary>
  public TimeSpan? TimeToPauseEnd => IsPaused ? _pausedUntil - DateTime.UtcNow : null;

  private string MutexName => _settingsConfig.MutexName;
  private string ExecutablePath => _settingsConfig.ExecutablePath;
  private string Arguments => _settingsConfig.Arguments;
  private TimeSpan NoMutexTimeout => _settingsConfig.NoMutexTimeout;
  public TimeSpan FirstStarNoMutexTimeout => _settingsConfig.FirstStarNoMutexTimeout;
  private TimeSpan StartWait => _settingsConfig.StartWait;
  private TimeSpan PausedTimeout => _settingsConfig.PausedTimeout;
  private bool EnableFailedStartReboot => _settingsConfig.EnableFailedStartReboot;
  private int MaxFailedStarts => _settingsConfig.MaxFailedStarts;

  public KioskAppWatcherService(
      ILogger<KioskAppWatcherService> logger,
      SettingsConfigData settingsConfig)
  {
    _logger = logger;
    _settingsConfig = settingsConfig;
  }

  public Task StartAsync(CancellationToken cancellationToken)
  {
    _logger.LogInformation("KioskAppWatcherService starting. Watching mutex {MutexName}", MutexName);
    _logger.LogInformation("Configuration: ExecutablePath={Exe}, Arguments={Args}, NoMutexTimeout={NoMutexTimeout}s, FirstStartNoMutexTimeout={FirstStartTimeout}s, StartWait={StartWait}s, PausedTimeout={PausedTimeout}s",
        ExecutablePath, Arguments, NoMutexTimeout.TotalSeconds, FirstStarNoMutexTimeout.TotalSeconds, StartWait.TotalSeconds, PausedTimeout.TotalSeconds);

    // Linked so that either host shutdown or StopAsync's own Cancel stops the loop.
    _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

    // The loop runs on the thread pool and StartAsync returns at once, so host startup does not
    // wait for the watcher.
    _backgroundTask = Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);

    return Task.CompletedTask;
  }

  public async Task StopAsync(CancellationToken cancellationToken)
  {
    _logger.LogInformation("KioskAppWatcherService stopping.");

    if (_cts != null)
    {
      _cts.Cancel();
      try
      {
        if (_backgroundTask != null)
        {
          // Waits at most ten seconds for the loop to notice cancellation. After that the source
          // is disposed whether or not the loop has finished.
          await Task.WhenAny(_backgroundTask, Task.Delay(TimeSpan.FromSeconds(10), cancellationToken));
        }
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
        _cts.Dispose();
        _cts = null;
      }
    }

    _logger.LogInformation("KioskAppWatcherService stopped.");
  }

  // Методи для керування:
  public void Pause()
  {
    // Calling Pause again restarts the pause at a full PausedTimeout from now rather than adding
    // to the time left.
    _pausedUntil = DateTime.UtcNow.Add(PausedTimeout);
    _logger.LogInformation("Watcher paused for {Seconds}s.", PausedTimeout.TotalSeconds);
  }

  public void Resume()
  {
    _pausedUntil = null;
    _logger.LogInformation("Watcher resumed manually.");
  }

  public void RestartKioskApp()
  {
    Galdelin.Kiosk.CommonExtentions.Pid.PidKiller.ForceCloseFromPidFile(
        Galdelin.KioskConsts.PathData.PathHelper.KioskPidPath, 10000);

    // The loop skips its countdown the next time it finds the mutex missing. If the mutex stays
    // present, this flag remains set until an absence is seen.
    _restartRequested = true;
  }

  private async Task RunAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      try
      {
        // While paused nothing is checked and _mutexMissingSince is left as it was. A countdown
        // that was running before the pause therefore counts the paused time and may fire as soon
        // as the pause ends.
        if (IsPaused)
        {
          _logger.LogDebug("Watcher is paused. Remaining {Remaining}s.",
              TimeToPauseEnd?.TotalSeconds);
          await Task.Delay(TimeSpan.FromSeconds(1), token);
          continue;
        }

        bool mutexPresent = IsMutexPresent();

        if (!mutexPresent)
        {
          // The first launch attempt after the service starts uses FirstStarNoMutexTimeout, and
          // every later attempt, or any after the mutex was once seen, uses NoMutexTimeout.
          var timeoutForThisCase = _isFirstStart ? FirstStarNoMutexTimeout : NoMutexTimeout;

          if (_restartRequested)
          {
            _logger.LogInformation("Restart requested. Launching kiosk app immediately.");
            // With a zero timeout, elapsed is never smaller than the timeout, so the launch
            // happens on this same pass.
            timeoutForThisCase = TimeSpan.Zero;
          }

          if (_mutexMissingSince == null)
          {
            _mutexMissingSince = DateTime.UtcNow;
            _logger.LogWarning("Mutex {MutexName} not found. Starting countdown ({Timeout}).", MutexName, timeoutForThisCase.TotalSeconds);
          }

          // Example: with a 30 s timeout and the absence first seen 12 s ago, remaining is 18 s.
          // At 35 s remaining is negative, so TimeToNextStart shows zero.
          var elapsed = DateTime.UtcNow - _mutexMissingSince.Value;

          var remaining = timeoutForThisCase - elapsed;
          TimeToNextStart = remaining > TimeSpan.Zero
              ? remaining
              : TimeSpan.Zero;

          if (elapsed >= timeoutForThisCase)
          {
            _logger.LogWarning("Mutex absent for {Seconds}s. Attempting to start app: {Exe}",
                elapsed.TotalSeconds, ExecutablePath);

            if (!TryStartProcess(out var startError))
            {
              _failedStartsCount++;
              _logger.LogError("Failed to start kiosk app: {Error}. Failed count={Count}", startError, _failedStartsCount);

              // Example: with MaxFailedStarts set to 3, the third consecutive failure calls
              // TriggerSystemReboot. The counter is not reset here, so every later failure also
              // calls it.
              if (EnableFailedStartReboot && _failedStartsCount >= MaxFailedStarts)
              {
                _logger.LogCritical("Max failed starts reached ({Count}). Triggering system reboot!", _failedStartsCount);
                TriggerSystemReboot();
              }
            }
            else
            {
              // Успішний старт - скидаємо лічильник
              _failedStartsCount = 0;

              // Holds the loop for up to StartWait while polling every 250 ms. A successful
              // TryStartProcess only means the process was created, not that the app took the
              // mutex.
              var mutexAppeared = await WaitForMutexAsync(StartWait, token);
              if (mutexAppeared)
              {
                _logger.LogInformation("Kiosk app started and mutex detected.");
              }
              else
              {
                _logger.LogWarning("Kiosk app started but mutex did not appear within {Seconds}s.", StartWait.TotalSeconds);
              }
            }

            // This reset runs after failures as well as successes, so a failed launch is retried
            // only after another full NoMutexTimeout.
            _mutexMissingSince = null;
            TimeToNextStart = null;

            _isFirstStart = false;

            _restartRequested = false;
          }
        }
        else
        {
          _mutexMissingSince = null;
          TimeToNextStart = null;

          _logger.LogDebug("Kiosk mutex present.");
          _failedStartsCount = 0;
          _isFirstStart = false;
        }

        // A cancelled delay throws into the catch below, and the while condition then sees the
        // cancelled token and ends the loop.
        await Task.Delay(TimeSpan.FromSeconds(1), token);
      }
      catch (Exception ex)
      {
        // Any exception skips the one-second delay, so the next pass begins immediately.
        _logger.LogError(ex, "Error in KioskAppWatcherService loop.");
      }
    }
  }


  private void TriggerSystemReboot()
  {
    try
    {
      _logger.LogInformation("Перезавантаження ОС...");

      SystemController.ExitSystem(RestartOptions.Reboot, forceIt: true);
      return;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to trigger system reboot.");
    }
  }

  private bool IsMutexPresent()
  {
    try
    {
      // Opening by name only tests whether the mutex exists; the handle is disposed at once and
      // the mutex is never waited on or owned. Access denied and any other error count as absent,
      // which lets a countdown start.
      using var mutex = Mutex.OpenExisting(MutexName);
      return mutex != null;
    }
    catch (WaitHandleCannotBeOpenedException)
    {
      return false;
    }
    catch (UnauthorizedAccessException)
    {
      _logger.LogWarning("No access to mutex {MutexName} (UnauthorizedAccess). Assuming not present.", MutexName);
      return false;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Unexpected error while checking mutex {MutexName}", MutexName);
      return false;
    }
  }

  private bool TryStartProcess(out string error)
  {
    error = null!;
    try
    {
      var psi = new ProcessStartInfo
      {
        FileName = ExecutablePath,
        Arguments = Arguments,
        UseShellExecute = false,
        CreateNoWindow = true,
      };

      // The started process is neither kept nor awaited; its handle is released at once. Success
      // means only that Process.Start did not throw; on failure, error holds the exception message
      // for the log.
      Process.Start(psi)?.Dispose();
      return true;
    }
    catch (Exception ex)
    {
      error = ex.Message;
      return false;
    }
  }

  private async Task<bool> WaitForMutexAsync(TimeSpan timeout, CancellationToken token)
  {
    var sw = Stopwatch.StartNew();
    // Returns false on timeout or cancellation. A mutex that is already present on entry returns
    // true before any delay.
    while (sw.Elapsed < timeout && !token.IsCancellationRequested)
    {
      if (IsMutexPresent())
        return true;

      try
      {
        await Task.Delay(250, token);
      }
      catch (OperationCanceledException)
      {
        break;
      }
    }
    return false;
  }

  public void Dispose()
  {
    // Cancels the loop without waiting for it to finish.
    _cts?.Cancel();
    _cts?.Dispose();
  }
}
