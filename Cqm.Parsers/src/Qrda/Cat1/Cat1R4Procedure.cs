/*
 * Reads procedure entries from a section into the document's Procedures list. Each procedure
 * element with the VProcedureRootId template is mapped to a ProcedureRef using the negation, code
 * and date helpers of Cat1R4ParserBase.
 */
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4Procedure : Cat1R4ParserBase
    {
        #region Consts


        private const string VProcedureRootId = "2.16.840.1.113883.10.20.22.4.14";
        private const string EProcedure = "procedure";

        #endregion Consts

        public void LoadProcedures(Cat1RootRef doc, XElement section)
        {
            // Matches procedure elements at any depth below the section, nested ones included, and
            // each match is processed on its own.
            var procedures = section.DescendantsNS(EProcedure)
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VProcedureRootId));

            foreach (var procedureXml in procedures)
            {
                var procedure = new ProcedureRef();
                var actId = procedureXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                procedure.SourceId = actId?.Attribute("extension").Value;
                // The template is the first templateId other than VProcedureRootId; First throws
                // if there is none.
                procedure.Template = procedureXml.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VProcedureRootId).First().Attribute("root").Value;
                LoadNegation(procedureXml, procedure);
                if (procedureXml.ElementNS("text") != null)
                    procedure.Text = procedureXml.ElementNS("text").Value;
                // Entries with template 2.16.840.1.113883.10.20.24.3.7 skip code loading and leave
                // ActivityCode unset. Any other entry is dropped without being added to doc when
                // LoadCodeSet returns null.
                if (procedure.Template != "2.16.840.1.113883.10.20.24.3.7")
                {
                    var codeXml = procedureXml.ElementNS("code");
                    procedure.ActivityCode = LoadCodeSet(codeXml, "Procedure");
                    if (procedure.ActivityCode == null) continue;
                }
                var priorityCodeXml = procedureXml.ElementNS("priorityCode");
                if (priorityCodeXml != null)
                {
                    procedure.PriorityCode = LoadCodeSet(priorityCodeXml);
                }
                var time = procedureXml.ElementNS("effectiveTime");
                // The effectiveTime element is passed to LoadDateRange without a null check.
                procedure.EffectiveTime = LoadDateRange(time);
                var participantXml = procedureXml.ElementsNS("participant").Where(p => p.Attribute("typeCode").Value == "DEV").FirstOrDefault();
                if (participantXml != null)
                {
                    var codeParticipant = participantXml.DescendantsNS("code").FirstOrDefault();
                }
                doc.Procedures.Add(procedure);
            }
        }


        public Cat1R4Procedure(ICodeSetService codeSetService) : base(codeSetService)
        {
        }
    }
}
