/*
 * Contract for rendering a Cat1 root, its measures and an institution into a stream; ShouldRender
 * says whether a root should be rendered, and anonymize defaults to false.
 */
using Cqm.Models.Onc;
using Cqm.Models.Qrda;
using Cqm.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Cqm.Shared.QRDA
{
    public interface IDocumentRenderService
    {
        bool ShouldRender(Cat1RootRef root);

        Task<Stream> RenderDocumentAsync(Cat1RootRef root, List<MeasureRootRef> measures, Institution institution, string id, DateTime effectiveTime, DateTime startDate, DateTime endDate, bool anonymize = false);
    }
}
