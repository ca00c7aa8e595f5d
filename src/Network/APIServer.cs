/*
 * Exposes update checking and downloading to SignalR clients as hub methods. Each call must
 * satisfy the LoginRequirement policy and is forwarded to UpdateDownloaderService with the
 * application type and the connection's abort token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Server.Requirements;
using Server.Services;
using Shared.Common.Enums;

namespace Server.Network
{
    public class APIServer : Hub
    {
        UpdateDownloaderService _updateDownloaderService;

        public APIServer(UpdateDownloaderService updateDownloaderService)
        {
            _updateDownloaderService = updateDownloaderService;
        }

        [Authorize(Policy = nameof(LoginRequirement))]
        public async Task<bool> CheckForUpdates(ApplicationType app)
        {
            return await _updateDownloaderService.CheckForUpdatesAsync(app, Context.ConnectionAborted);
        }

        [Authorize(Policy = nameof(LoginRequirement))]
        public async Task DownloadUpdates(ApplicationType app)
        {
            await _updateDownloaderService.DownloadUpdatesAsync(app, Context.ConnectionAborted);
        }
    }
}
