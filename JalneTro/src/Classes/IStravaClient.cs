/*
 * Strava client contract: a connection flag, a connect call, paged activity listing, and saving
 * one activity as GPX to a path; every call is cancellable.
 */
using JalneTro.Exporter;
using JalneTro.ViewModels;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.Classes
{
    public interface IStravaClient
    {
        bool IsConnected { get; }
        Task ConnectAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Defaults are page 1 and 50 activities per page.
        /// </summary>
        Task<IReadOnlyList<StravaActivity>> GetActivitiesAsync(int page = 1, int perPage = 50, CancellationToken cancellationToken = default);
        Task SaveActivityAsGpxAsync(StravaActivity activity, string destinationPath, CancellationToken cancellationToken = default);
    }
}
