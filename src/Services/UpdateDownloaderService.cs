/*
 * Mirrors Velopack packages for each application from a remote web feed into a local per-app
 * directory. Both checking and downloading compare the newest Full asset in each feed and act only
 * when the remote version is higher. A download is written to a .partial file, checked for size
 * and SHA256, and renamed to its final name only after it passes. Update sources are created on
 * first use and cached per application.
 */
using Shared.Common;
using Velopack;
using Velopack.Sources;
using Velopack.Logging;
using Microsoft.Extensions.Logging;

using NuGet.Versioning;
using Shared.Common.Enums;
using Shared.Interfaces;

namespace Server.Services
{
    public class UpdateDownloaderService
    {
        IAppHelperService _appHelperService;

        ILogger<UpdateDownloaderService> _logger;

        IVelopackLogger _velopackLogger;

        public UpdateDownloaderService(IAppHelperService appHelperService,
            ILogger<UpdateDownloaderService> logger, IConfiguration configuration)
        {
            _appHelperService = appHelperService;
            _logger = logger;
            _velopackLogger = new VelopackLogger(logger);
            // Field initializers run before the constructor body, so _baseUrl already holds its
            // default here and a configured UpdatesUrl replaces it.
            _baseUrl = configuration["UpdatesUrl"] ?? _baseUrl;
        }

        Dictionary<ApplicationType, IUpdateSource> _localSources = new();
        Dictionary<ApplicationType, IUpdateSource> _remoteSources = new();

        string _baseUrl = "https://releases.updates.example";



        public async Task<bool> CheckForUpdatesAsync(ApplicationType app, CancellationToken cancellationToken)
        {
            var update = await GetLatestUpdate(app, cancellationToken);
            return update != null;
        }


        /// <summary>
        /// Uses a subfolder named after the enum value and creates it if it is missing, so the
        /// local source and downloads always have a directory.
        /// </summary>
        string GetAppUpdateDirectory(ApplicationType applicationType)
        {
            var appDirectory = Path.Join(_appHelperService.UpdatesDirectory, applicationType.ToString());
            if (!Directory.Exists(appDirectory))
            {
                Directory.CreateDirectory(appDirectory);
            }
            return appDirectory;
        }


        IUpdateSource GetLocalSource(ApplicationType applicationType)
        {
            if (_localSources.TryGetValue(applicationType, out var source))
            {
                return source;
            }
            _localSources[applicationType] = new SimpleFileSource(new DirectoryInfo(GetAppUpdateDirectory(applicationType)));
            return _localSources[applicationType];
        }


        IUpdateSource GetRemoteSource(ApplicationType app)
        {
            // The feed URL is the base URL, a slash and the enum name, so each application reads
            // from its own path under the base.
            var updateUrl = _baseUrl + "/" + app.ToString();
            if (_remoteSources.TryGetValue(app, out var source))
            {
                return source;
            }

            _remoteSources[app] = new SimpleWebSource(updateUrl);
            return _remoteSources[app];
        }

        private async Task<VelopackAsset> GetRemoteUpdateInfo(ApplicationType app, CancellationToken cancellationToken)
        {
            var applicationName = app.ToString();

            var remoteSource = GetRemoteSource(app);

            var remoteFeed = await remoteSource.GetReleaseFeed(_velopackLogger, applicationName, VelopackRuntimeInfo.GetOsShortName(VelopackRuntimeInfo.SystemOs));

            // Only Full packages count, and MaxBy returns null when there is none, which
            // GetLatestUpdate reads as nothing to offer.
            var lastRemoteUpdate = remoteFeed.Assets.Where(r => r.Type == VelopackAssetType.Full).MaxBy(x => x.Version);

            return lastRemoteUpdate;
        }


        private async Task<VelopackAsset> GetLocalUpdateInfo(ApplicationType app, CancellationToken cancellationToken)
        {
            var localSource = GetLocalSource(app);

            // The null logger discards any messages from reading the local directory.
            var localFeed = await localSource.GetReleaseFeed(NullVelopackLogger.Instance, app.ToString(), VelopackRuntimeInfo.GetOsShortName(VelopackRuntimeInfo.SystemOs));

            var lastLocalUpdate = localFeed.Assets.Where(r => r.Type == VelopackAssetType.Full).MaxBy(x => x.Version);

            return lastLocalUpdate;
        }




        /// <summary>
        /// Returns the remote asset only when it is strictly newer. For example, remote 2.1.0
        /// against local 2.0.0 returns remote, equal versions or no remote asset return null, and
        /// no local asset returns remote.
        /// </summary>
        private async Task<VelopackAsset?> GetLatestUpdate(ApplicationType app, CancellationToken cancellationToken)
        {
            var lastRemoteUpdate = await GetRemoteUpdateInfo(app, cancellationToken);
            var lastLocalUpdate = await GetLocalUpdateInfo(app, cancellationToken);
            if (lastRemoteUpdate == null)
            {
                return null;
            }
            if (lastLocalUpdate == null)
            {
                return lastRemoteUpdate;
            }
            if (lastRemoteUpdate.Version > lastLocalUpdate.Version)
            {
                return lastRemoteUpdate;
            }
            return null;
        }

        public async Task DownloadUpdatesAsync(ApplicationType applicationType,
            CancellationToken cancellationToken)
        {
            var latestUpdate = await GetLatestUpdate(applicationType, cancellationToken);
            if (latestUpdate == null)
            {
                return;
            }

            var packageDirectory = GetAppUpdateDirectory(applicationType);

            // Path.GetFileName keeps only the last segment, so the package lands directly in the
            // app directory.
            var completeFile = Path.Combine(packageDirectory, Path.GetFileName(latestUpdate.FileName));
            var incompleteFile = completeFile + ".partial";
            // Clears any leftover from an earlier interrupted download, and File.Delete does
            // nothing when the file is absent.
            File.Delete(incompleteFile);
            var remoteSource = GetRemoteSource(applicationType);
            await remoteSource.DownloadReleaseEntry(_velopackLogger, latestUpdate, incompleteFile, progress => { }, cancellationToken);

            _logger.LogInformation("Verifying package checksum...");
            // A mismatch throws before the move, which leaves only the .partial file behind.
            VerifyPackageChecksum(latestUpdate, incompleteFile);
            File.Move(incompleteFile, completeFile, true);
        }


        protected void VerifyPackageChecksum(VelopackAsset release, string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                throw new FileNotFoundException("File doesn't exist", fileInfo.FullName);
            // Size is checked before hashing, so a truncated file fails cheaply.
            if (fileInfo.Length != release.Size)
                throw new IOException($"Size doesn't match ({fileInfo.Length} != {release.Size}). File: {fileInfo.FullName}");

            var hash = CalculateFileSHA256(fileInfo.FullName);
            if (!hash.Equals(release.SHA256, StringComparison.Ordinal))
                throw new IOException($"SHA256 doesn't match ({release.SHA256} != {hash}). File: {fileInfo.FullName}");

        }



        private string CalculateFileSHA256(string filePath)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var hashBytes = sha256.ComputeHash(stream);
                    // BitConverter yields uppercase hex pairs joined by dashes, and removing the
                    // dashes leaves 64 characters. The ordinal comparison means the feed's hash
                    // must use the same case.
                    return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }
            }
        }


        /// <summary>
        /// Routes Velopack's log calls into the service's ILogger through a numeric cast of the
        /// level.
        /// </summary>
        class VelopackLogger : IVelopackLogger
        {
            ILogger _logger;

            public VelopackLogger(ILogger logger)
            {
                _logger = logger;
            }

            public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
            {
                _logger.Log((LogLevel)logLevel, exception, message);
            }
        }
    }
}
