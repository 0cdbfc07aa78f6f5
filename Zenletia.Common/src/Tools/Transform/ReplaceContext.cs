/*
 * Holds the state for a replace run: the replace-state base, the item being visited, the exception
 * handler and a callback for failed replacements.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Search;

namespace Zenletia.Common.Tools.Transform
{
	public class ReplaceContext: ReplaceState, IReplaceContext, IExtensibleAstDelegateContext
	{
		ReplaceContext IReplaceContext.ReplaceContext => this;
		private ItemData itemData;
		/// <summary>
		/// Returns a reference to the private field, so callers update the item data in place.
		/// </summary>
		public ref ItemData CurrentItem => ref itemData;
		public ExceptionHandler ExceptionHandler { get; set; }
		public OnFailedVisitHandler OnFailedReplace { get; set; }

		public ReplaceContext(ExceptionHandler exceptionHandler) => ExceptionHandler = exceptionHandler;

	}
}
