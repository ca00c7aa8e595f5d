/*
 * Exposes the updates folder path as a read-only string.
 */
namespace Shared.Interfaces
{
    public interface IAppHelperService
    {
        string UpdatesDirectory { get; }
    }
}
