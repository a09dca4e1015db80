/*
 * Connection settings for one server, exposed through IConnectionParameters, plus flags for
 * production use, server type and reporting program. The strings start empty rather than null.
 */
using Extractor.Core.Services;

namespace Extractor.Core.Models;

public class Server : IConnectionParameters
{
    public Server()
    {
        IpAddress = string.Empty;
        UserName = string.Empty;
        Password = string.Empty;
        NameSpace = string.Empty;
    }

    public string IpAddress { get; set; }

    public int Port { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string NameSpace { get; set; }

    public bool IsProduction { get; set; }

    public ServerType ServerType { get; set; }

    public ReportingProgram ReportingProgram { get; set; }
}
