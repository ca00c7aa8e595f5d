/*
 * Each test writes small release packages, gets their JSON asset entries from Release, and passes
 * them to ConnectAsync. ConnectAsync writes the feed index, starts the feed server and boots the
 * program with settings that point its update feed, updates folder and token validation at test
 * values. Tests then call CheckForUpdates and DownloadUpdates over SignalR and check the returned
 * value, a thrown HubException, or the files left under the updates folder. DisposeAsync stops
 * both servers and deletes the temp folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Shared.Common.Enums;
using Velopack;
using Xunit;

namespace Server.Tests
{
    // Serves a release feed from a temp folder on 127.0.0.1 and calls the program's hub over its test server.
    public class UpdateHubTests : IAsyncDisposable
    {
        /// <summary>
        /// Used both as the nuspec channel and in the index name releases.{Channel}.json, so the
        /// package and the index agree on the running OS.
        /// </summary>
        static readonly string Channel = VelopackRuntimeInfo.GetOsShortName(VelopackRuntimeInfo.SystemOs);

        /// <summary>
        /// Random key for each run; it signs the test token and is given to the app in base64, so
        /// tokens signed with any other key fail validation.
        /// </summary>
        static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

        // A token as a sign-in service would issue it to a logged-in user.
        string? _accessToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "tests",
            Audience = "api",
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(SigningKey), SecurityAlgorithms.HmacSha256),
        });

        /// <summary>
        /// Each test instance gets its own root, holding feed and updates subfolders.
        /// </summary>
        readonly string _root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Bound to a port only in ConnectAsync, so ConnectAsync can run once per instance.
        /// </summary>
        readonly WebApplication _feedServer = WebApplication.Create();
        /// <summary>
        /// Null until ConnectAsync runs, which the null-conditional dispose allows for.
        /// </summary>
        WebApplicationFactory<Program>? _factory;

        /// <summary>
        /// The static file root is the feed folder, so these files are served under /Client.
        /// </summary>
        string FeedDirectory => Path.Join(_root, "feed", "Client");

        /// <summary>
        /// Where the app should store Client downloads, because UpdatesDirectory is set to the
        /// updates folder.
        /// </summary>
        string ClientUpdates => Path.Join(_root, "updates", "Client");

        public async ValueTask DisposeAsync()
        {
            // The app and the feed server are stopped before their files are deleted.
            _factory?.Dispose();
            await _feedServer.DisposeAsync();
            Directory.Delete(_root, true);
        }

        [Fact]
        public async Task CheckFindsNewerRemoteRelease()
        {
            var hub = await ConnectAsync(Release("1.0.0"), Release("1.1.0"));

            Assert.True(await hub.InvokeAsync<bool>("CheckForUpdates", ApplicationType.Client));
        }

        [Fact]
        public async Task DownloadStoresLatestReleaseAndCheckThenFindsNothing()
        {
            var hub = await ConnectAsync(Release("1.0.0"), Release("1.1.0"));

            // Of 1.0.0 and 1.1.0, only the newer package should be stored, and a check after that
            // should return false.
            await hub.InvokeAsync("DownloadUpdates", ApplicationType.Client);

            Assert.Equal("Client-1.1.0.nupkg", Path.GetFileName(Assert.Single(Directory.GetFiles(ClientUpdates))));
            Assert.False(await hub.InvokeAsync<bool>("CheckForUpdates", ApplicationType.Client));
        }

        [Fact]
        public async Task HubRefusesCallsWithoutLogin()
        {
            // With no token sent, connecting still succeeds, but hub calls are refused.
            _accessToken = null;
            var hub = await ConnectAsync(Release("1.1.0"));

            var refused = await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync<bool>("CheckForUpdates", ApplicationType.Client));
            Assert.Contains("unauthorized", refused.Message);
            await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("DownloadUpdates", ApplicationType.Client));
            // A refused download must not even create the Client updates folder.
            Assert.False(Directory.Exists(ClientUpdates));
        }

        /// <summary>
        /// The first case claims one byte more than the real size, and the second gives the hash
        /// "00", which differs from the real digest.
        /// </summary>
        [Theory]
        [InlineData(1, null)]
        [InlineData(0, "00")]
        public async Task DownloadFailsWhenFeedDoesNotMatchFile(long extraSize, string? sha256)
        {
            var hub = await ConnectAsync(Release("1.1.0", extraSize: extraSize, sha256: sha256));

            await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("DownloadUpdates", ApplicationType.Client));

            // The failed download stays under its .partial name and never gets the package's final
            // name.
            Assert.Equal("Client-1.1.0.nupkg.partial", Path.GetFileName(Assert.Single(Directory.GetFiles(ClientUpdates))));
        }

        [Fact]
        public async Task FeedWithoutFullReleaseOffersNothing()
        {
            // With only a Delta asset and no Full one, nothing is offered; GetFiles would throw if
            // the download had not created the folder.
            var hub = await ConnectAsync(Release("1.1.0", type: "Delta"));

            Assert.False(await hub.InvokeAsync<bool>("CheckForUpdates", ApplicationType.Client));
            await hub.InvokeAsync("DownloadUpdates", ApplicationType.Client);
            Assert.Empty(Directory.GetFiles(ClientUpdates));
        }

        string Release(string version, string type = "Full", long extraSize = 0, string? sha256 = null)
        {
            var fileName = $"Client-{version}.nupkg";
            Directory.CreateDirectory(FeedDirectory);
            var path = Path.Join(FeedDirectory, fileName);
            // A minimal package: a zip with one Client.nuspec giving id, version and channel.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var nuspec = new StreamWriter(zip.CreateEntry("Client.nuspec").Open()))
            {
                nuspec.Write($"<package><metadata><id>Client</id><version>{version}</version><channel>{Channel}</channel></metadata></package>");
            }
            // Read only after the using blocks close the zip, so the size and hash cover the
            // finished archive.
            var bytes = File.ReadAllBytes(path);
            // A given sha256 replaces the real uppercase hex digest; for an N-byte file with
            // extraSize 1, Size is listed as N+1.
            sha256 ??= Convert.ToHexString(SHA256.HashData(bytes));
            return $"{{\"PackageId\":\"Client\",\"Version\":\"{version}\",\"Type\":\"{type}\",\"FileName\":\"{fileName}\",\"SHA256\":\"{sha256}\",\"Size\":{bytes.Length + extraSize}}}";
        }

        async Task<HubConnection> ConnectAsync(params string[] assets)
        {
            // Only Release creates FeedDirectory, so at least one Release call must come first.
            File.WriteAllText(Path.Join(FeedDirectory, $"releases.{Channel}.json"), $"{{\"Assets\":[{string.Join(",", assets)}]}}");
            // Port 0 lets the OS pick a free port, and Urls.First() reads the bound address after
            // StartAsync.
            _feedServer.Urls.Add("http://127.0.0.1:0");
            // Without ServeUnknownFileTypes, static files would refuse .nupkg, which has no known
            // content type.
            _feedServer.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Join(_root, "feed")), ServeUnknownFileTypes = true });
            await _feedServer.StartAsync();

            // The bearer settings match the token's issuer, audience and key, and UpdatesUrl is
            // the feed server's root.
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
                .UseSetting("UpdatesUrl", _feedServer.Urls.First())
                .UseSetting("UpdatesDirectory", Path.Join(_root, "updates"))
                .UseSetting("Authentication:Schemes:Bearer:ValidIssuer", "tests")
                .UseSetting("Authentication:Schemes:Bearer:ValidAudience", "api")
                .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", "tests")
                .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(SigningKey)));
            var server = _factory.Server;
            var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(server.BaseAddress, "api"), HttpTransportType.LongPolling, options =>
                {
                    options.HttpMessageHandlerFactory = _ => server.CreateHandler();
                    // The field is read when a token is needed, so clearing it before connecting
                    // takes effect.
                    options.AccessTokenProvider = () => Task.FromResult(_accessToken);
                })
                .Build();
            await hub.StartAsync();
            return hub;
        }
    }
}
