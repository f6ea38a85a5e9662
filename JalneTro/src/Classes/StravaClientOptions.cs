/*
 * Holds OAuth client settings for Strava. The client id and secret are required, while the
 * redirect address and scope have defaults; FromEnvironment fills the id and secret from
 * environment variables.
 */
using System;

namespace JalneTro.Classes;

public sealed class StravaClientOptions
{
    public required int ClientId { get; init; }
    public required string ClientSecret { get; init; }
    public string RedirectUri { get; init; } = "http://127.0.0.1:43827/strava/callback/";
    public string Scope { get; init; } = "activity:read_all";

    /// <summary>
    /// Throws InvalidOperationException when the id is missing or not an integer, or when the
    /// secret is blank; other properties keep their defaults.
    /// </summary>
    public static StravaClientOptions FromEnvironment()
    {
        var idValue = Environment.GetEnvironmentVariable("STRAVA_CLIENT_ID");
        var secret = Environment.GetEnvironmentVariable("STRAVA_CLIENT_SECRET");
        if (!int.TryParse(idValue, out var clientId) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Set STRAVA_CLIENT_ID and STRAVA_CLIENT_SECRET for local development.");
        return new StravaClientOptions { ClientId = clientId, ClientSecret = secret };
    }
}
