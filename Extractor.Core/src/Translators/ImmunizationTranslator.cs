/*
 * Turns a valid immunization record into events by resolving its immunization code and its SNOMED
 * codes together, then switching on each QDM category of each resolved code. Immunization
 * categories give immunization-administered events, procedures give procedure-performed events and
 * assessments give assessment-performed events. A code with several matching categories yields one
 * event per category, and other categories yield nothing.
 */
using System;
using System.Collections.Generic;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Services;
using System.Linq;
using Cqm.Models.Vsac;


namespace Extractor.Core.Translators
{
	public class ImmunizationTranslator : IVisitTranslator<VImmunization>
	{
		private readonly ICodeSetService codeSetService;
		public ImmunizationTranslator(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		public IEnumerable<EventRef> Translate(IEnumerable<VImmunization> immunizations)
		{
			return immunizations.SelectMany(Translate);
		}

		public IEnumerable<EventRef> Translate(VImmunization immunization)
		{
			if (!immunization.IsValid())
			{
				yield break;
			}
			// The code is padded to at least two digits before lookup, so "8" becomes "08" while
			// "140" stays as it is.
			var cvxCode = immunization.ImmunizationCode.PadLeft(2, '0');
			var cvx = codeSetService.GetCodeSetByCode(new[] { cvxCode }, new[] { "2.16.840.1.113883.12.292" });
			var snomed = codeSetService.GetCodeSetByCode(immunization.Snomeds, new[] { CodeSystems.SNOMED });
			var codes = cvx.Union(snomed).ToList(); //combine cvx and snomed into one code list for immunizations
			// The first attribute or general code, if any, is the shared result for every
			// assessment below.
			var attribute = codes.FirstOrDefault(x => x.QdmCategories.Any(a => a == QdmCategoryType.Attribute || a == QdmCategoryType.General));

			foreach (var code in codes)
			{
				foreach (var cat in code.QdmCategories)
				{
					switch (cat)
					{
						case QdmCategoryType.Immunization:
							yield return immunization.CreateImmunizationAdministered(code);
							break;

						case QdmCategoryType.Procedure:
							yield return immunization.CreateProcedurePerformed(code, immunization.Provider.CreateProviderRef());
							break;

						case QdmCategoryType.Assessment:
							if (attribute == null)
							{
								yield return immunization.CreateAssessmentPerformed(code, immunization.Provider.CreateProviderRef());
							}
							else
							{
								var result = attribute.CreateResultRef();
								yield return immunization.CreateAssessmentPerformed(code, result, immunization.Provider.CreateProviderRef());
							}
							break;
					}
				}
			}
		}
	}
}
