using System.Text.Json.Serialization;

namespace Cqm.Shared.Audit
{
    /// <summary>
    /// Potential audit event categories.
    /// </summary>
    public enum AuditEventCategory
    {
        /// <summary>
        /// Category for authentication or identity related events.
        /// </summary>
        Authentication,

        /// <summary>
        /// Category for events which result in any change to patient data, especially PHI.
        /// </summary>
        PatientData,

        /// <summary>
        /// Category for events which result in any change to application configuration or settings.
        /// </summary>
        Configuration,
    }
}
