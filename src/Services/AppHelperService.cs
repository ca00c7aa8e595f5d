/*
 * Supplies the updates folder from the UpdatesDirectory setting, or else an Updates folder under
 * the app's base directory.
 */
using Shared.Interfaces;

namespace Server.Services
{
    public class AppHelperService : IAppHelperService
    {
        public AppHelperService(IConfiguration configuration)
        {
            UpdatesDirectory = configuration["UpdatesDirectory"] ?? Path.Join(AppContext.BaseDirectory, "Updates");
        }

        public string UpdatesDirectory { get; }
    }
}
