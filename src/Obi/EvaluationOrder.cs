/*
 * Two ways to evaluate work: one after another, or in parallel.
 */
namespace Obi
{
	public enum EvaluationOrder
	{
		SEQUENTIAL,
		PARALLEL
	}
}
