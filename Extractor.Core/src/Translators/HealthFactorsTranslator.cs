/*
 * Maps each valid health factor to assessment-performed events by resolving its SNOMED and LOINC
 * codes and yielding one event per Assessment category on each resolved code, with the health
 * factor's provider as performer; invalid records yield nothing.
 */
using System.Collections.Generic;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Models.Qrda;
using Cqm.Services;
using System.Linq;
using Cqm.Models.Vsac;


namespace Extractor.Core.Translators
{
	public class HealthFactorsTranslator : IVisitTranslator<VHealthFactors>
	{
		private readonly ICodeSetService codeSetService;
		public HealthFactorsTranslator(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		public IEnumerable<EventRef> Translate(IEnumerable<VHealthFactors> healthFactors)
		{
			return healthFactors.SelectMany(Translate);
		}

		public IEnumerable<EventRef> Translate(VHealthFactors healthFactor)
		{
			if (!healthFactor.IsValid()) yield break;

			var snomed = codeSetService.GetCodeSetByCode(healthFactor.Snomeds, new[] { "2.16.840.1.113883.6.96" });
			var loinc = codeSetService.GetCodeSetByCode(healthFactor.Loincs, new[] { "2.16.840.1.113883.6.1" });
			var codes = snomed.Union(loinc).ToList();
			// The first code in an attribute or general category, if any, becomes the result of
			// every assessment from this health factor; without one, the assessments carry no
			// result.
			var attribute = codes.FirstOrDefault(x => x.QdmCategories.Any(a => a == QdmCategoryType.Attribute || a == QdmCategoryType.General));
			foreach (var code in codes)
			{
				foreach (var cat in code.QdmCategories)
				{
					if (cat == QdmCategoryType.Assessment)
					{
						yield return attribute == null
							? healthFactor.CreateAssessmentPerformed(code, healthFactor.Provider.CreateProviderRef())
							: healthFactor.CreateAssessmentPerformed(code, attribute.CreateResultRef(), healthFactor.Provider.CreateProviderRef());
					}
				}
			}
		}
	}

}
