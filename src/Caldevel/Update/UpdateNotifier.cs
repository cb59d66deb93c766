using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Caldevel.Update;

// Whether a newer release is out, for the badges in the editor and settings. With automatic checks
// on it looks now and then in the background; the settings' update tab reports what it found too.
public sealed class UpdateNotifier
{
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(6) };

    /// <summary>
    /// The task is discarded; CheckAsync catches UpdateException itself, so the tick never waits on
    /// the network.
    /// </summary>
    public UpdateNotifier() => _timer.Tick += (_, _) => _ = CheckAsync();

    public bool IsUpdateAvailable { get; private set; }

    public event EventHandler? AvailabilityChanged;

    public void Apply(bool enabled)
    {
        if (!enabled)
        {
            _timer.Stop();
        }
        else if (!_timer.IsEnabled)
        {
            _timer.Start();
            // Checks immediately on enabling instead of waiting six hours. Applying true again
            // while running neither restarts the timer nor rechecks.
            _ = CheckAsync();
        }
    }

    // The newest release above the running version, or null when there is none.
    public void Report(ReleaseInfo? newest)
    {
        // The event fires only when availability flips. A different newer release while one is
        // already known raises nothing.
        if (IsUpdateAvailable == newest is not null) return;
        IsUpdateAvailable = newest is not null;
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    async Task CheckAsync()
    {
        try
        {
            var releases = await UpdateChecker.GetReleasesAsync(CancellationToken.None);
            Report(releases.FirstOrDefault(r => r.Version > UpdateChecker.CurrentVersion));
        }
        catch (UpdateException)
        {
            // Offline or a server hiccup: the next round tries again.
        }
    }
}
