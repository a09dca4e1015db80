/*
 * Holds a stored QRDA III document for a tenant and team, along with its last run time and last
 * update time.
 */
using System;

namespace Cqm.Shared.Models
{
    public class Qrda3Result
    {
        public string TenantId { get; set; }

        public string TeamName { get; set; }

        public DateTime LastRunDate { get; set; }
        public DateTime LastUpdateDateTime { get; set; }
        public object Qrda3Document { get; set; }
    }
}
