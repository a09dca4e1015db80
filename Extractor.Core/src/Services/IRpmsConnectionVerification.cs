/*
 * Asynchronously checks a server login, using the HealthshareEnsemble server type unless the
 * caller passes another.
 */
using Extractor.Core.Models;

namespace Extractor.Core.Services;

public interface IRpmsConnectionVerification
{
    Task<bool> Verify(
        string ip,
        int port,
        string @namespace,
        string userName,
        string password,
        ServerType serverType = ServerType.HealthshareEnsemble);
}
