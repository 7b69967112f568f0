namespace ZalraRia.Solstice.Integration;

/// <summary>Whether the Seasons pass should stand off the weather this tick.</summary>
public readonly struct WeatherYieldDecision(bool yield, YieldReason reason)
{
    /// <summary>Whether the caller must stand off rather than apply its season.</summary>
    public bool Yield { get; } = yield;

    /// <summary>Why, for a status line; None when Yield is false.</summary>
    public YieldReason Reason { get; } = reason;
}

public static class WeatherYield
{
    /// <summary>The longest a deferral may last before Tick re-applies anyway.</summary>
    public const float MaxDeferSeconds = 3600f;

    /// <param name="tempestRunning">Tempest's own event is running.</param>
    /// <param name="tempestLocalAffected">Tempest's event would change the local weather.</param>
    /// <param name="gameForced">The game is forcing an environment.</param>
    /// <remarks>A forced environment outranks the Tempest condition.</remarks>
    public static WeatherYieldDecision Decide(bool tempestRunning, bool tempestLocalAffected, bool gameForced)
    {
        // A forced environment is checked first, so it is the reason reported even when a Tempest
        // event is also running.
        if (gameForced) return new(true, YieldReason.ForcedEnvironment);
        // A running event yields only when it affects the local weather.
        if (tempestRunning && tempestLocalAffected) return new(true, YieldReason.TempestEvent);
        return new(false, YieldReason.None);
    }
}

/// <summary>The deferred environment refresh owed when WeatherYield stood down: whether
/// one is pending, and when it went pending.</summary>
public sealed class EnvironmentRefresh
{
    private double since;

    public bool Pending { get; private set; }

    /// <summary>Start the clock on a deferral; a second call while one is pending changes nothing,
    /// because the bound is from the first request, not the latest.</summary>
    public void Request(double now)
    {
        // Repeated requests do not push the deadline back, so a yield that never lifts still
        // refreshes after MaxDeferSeconds.
        if (Pending) return;
        Pending = true;
        since = now;
    }

    /// <remarks>True when a pending refresh is due: once the yield is lifted, or once
    /// MaxDeferSeconds have passed since the request even while the yield still holds.</remarks>
    public bool Tick(double now, WeatherYieldDecision decision)
    {
        if (!Pending) return false;
        // For example, a request at 100 with the yield still holding is due from 3700.
        if (decision.Yield && now - since < WeatherYield.MaxDeferSeconds) return false;
        // Cleared before returning true, so each request yields exactly one due refresh.
        Pending = false;
        return true;
    }

    /// <summary>Drops a pending refresh without running it.</summary>
    public void Cancel() => Pending = false;
}
