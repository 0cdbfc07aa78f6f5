/*
 * Combines SearchState, with its parent tracking and cancellation, with the data for the current
 * item and the handlers for errors and failed visits.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Search;

namespace Zenletia.Common.Tools.Transform
{
	public class SearchContext: SearchState, ISearchContext, IExtensibleAstDelegateContext
	{
		SearchContext ISearchContext.SearchContext => this;
		private ItemData itemData;
		/// <summary>
		/// Returns a reference to the private field, so a Collector run can set Source and
		/// Traversing directly.
		/// </summary>
		public ref ItemData CurrentItem => ref itemData;
		public ExceptionHandler ExceptionHandler { get; set; }

		public OnFailedVisitHandler OnFailedVisit { get; set; }

		public SearchContext(ExceptionHandler exceptionHandler) => ExceptionHandler = exceptionHandler;
	}
}
