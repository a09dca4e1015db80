/*
 * Returns a database connection built from either a parameters object or an equivalent raw tuple
 * of address, port, namespace, login and server type.
 */
using Extractor.Core.Models;
using System.Data;

namespace Extractor.Core.Services;

public interface ISessionFactoryBuilder
{
    IDbConnection GetDbConnection(IConnectionParameters parameters);
    IDbConnection GetDbConnection((string ip, int port, string @namespace, string userName, string password, ServerType serverType) parameters);
}
