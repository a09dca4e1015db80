/*
 * Settings needed to reach a database server: address, port, credentials, namespace and the server
 * type.
 */
using Extractor.Core.Models;

namespace Extractor.Core.Services
{
    public interface IConnectionParameters
    {
        string IpAddress { get; set; }
        int Port { get; set; }
        string UserName { get; set; }

        string Password { get; set; }

        string NameSpace { get; set; }

        ServerType ServerType { get; set; }
    }
}
