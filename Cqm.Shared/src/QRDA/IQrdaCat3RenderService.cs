using Cqm.Models.Core;
using Cqm.Models.Onc;
using Cqm.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

namespace Cqm.Shared.QRDA
{
    public interface IQrdaCat3RenderService
    {
        /// <summary>
        /// Produces a QRDA Cat3 document for the specified measure results.
        /// </summary>
        /// <param name="measures">The measures, along with their results, for which to generate the document.  Must all be from the same program.</param>
        /// <param name="institution">The institution on behalf of which the report will be produced.</param>
        /// <param name="id">The ID of the report</param>
        /// <param name="effectiveTime">The time as of which the report is being generated - discrete from the reporting period.</param>
        /// <param name="startDate">The start date of the reporting period for the results.</param>
        /// <param name="endDate">The end date of the reporting period for the results.</param>
        Task<XmlDocument> RenderAsync(IList<(MeasureRootRef measure, MeasureResultAggregate result)> measures, Institution institution, string id, DateTime effectiveTime, DateTime startDate, DateTime endDate, string programName, string mipsValuePathway = null);
    }
}
