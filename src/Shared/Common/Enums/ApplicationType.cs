/*
 * Lists two application kinds, Client and Server, passed to hub calls.
 */
namespace Shared.Common.Enums
{
    public enum ApplicationType
    {
        Client,
        Server
    }
}
