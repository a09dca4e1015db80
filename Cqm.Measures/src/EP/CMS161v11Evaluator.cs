/*
 * Sets up CMS161v11 as an episode-based proportion measure evaluated by one Population1 logic
 * instance.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP;
public class CMS161v11Evaluator : MeasureEvaluator
{
    public CMS161v11Evaluator() : base ()
    {
		 MeasureId ="CMS161v11";
    
	    Subject =MeasureSubject.Episode;
	    Scoring = MeasureScoring.Proportion;
        AddLogic(new CMS161v11Population1Evaluator());
    }
}
