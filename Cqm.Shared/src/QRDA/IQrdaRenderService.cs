/*
 * Contract for rendering QRDA output for a Cat1 root, its measures and an institution, either as a
 * string or as an XmlDocument.
 */
using Cqm.Models.Onc;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Cqm.Shared.Models;

namespace Cqm.Shared.QRDA
{
    public interface IQrdaRenderService
    {
        /// <summary>
        /// This overload takes no reporting start or end date, unlike the next one.
        /// </summary>
        Task<String> RenderAsync(Cat1RootRef root, List<MeasureRootRef> measures, Institution institution, string id, DateTime effectiveTime);
        Task<String> RenderAsync(Cat1RootRef root, List<MeasureRootRef> measures, Institution institution, string id, DateTime effectiveTime, DateTime startDate, DateTime endDate);
        /// <summary>
        /// Only the XmlDocument form takes an anonymize flag, which defaults to false.
        /// </summary>
        Task<XmlDocument> RenderXmlDocumentAsync(Cat1RootRef root, List<MeasureRootRef> measures, Institution institution, string id, DateTime effectiveTime, DateTime startDate, DateTime endDate, bool anonymize = false);
    }
}
