/*
 * Configuration for one tenant: its server connection, admission order dialogs, institution,
 * default race and ethnicity codes, time zone, upload key, site id and document path. The
 * constructor gives every member a non-null value, so callers can read nested objects and strings
 * without null checks.
 */
using Cqm.Shared.Models;

namespace Extractor.Core.Models;

public class Tenant
{
    public Tenant()
    {
        AdmissionDialogs = new List<OrderDialog>();
        Server = new Server();
        Institution = new Institution();
        Id = string.Empty;
        Name = string.Empty;
        DefaultRaceCode = string.Empty;
        DefaultEthinicityCode = string.Empty;
        TimeZone = string.Empty;
        UploadApiKey = string.Empty;
        ClientSiteId = string.Empty;
        QrdaDocsNetworkPath = string.Empty;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public Server Server { get; set; }
    public List<OrderDialog> AdmissionDialogs { get; set; }
    public Institution Institution { get; set; }
    public string DefaultRaceCode { get; set; }
    public string DefaultEthinicityCode { get; set; }
    public string TimeZone { get; set; }
    public string UploadApiKey { get; set; }
    public string ClientSiteId { get; set; }
    public string QrdaDocsNetworkPath { get; set; }
}
