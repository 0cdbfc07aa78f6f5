/*
 * Pairs a producer with its content inside a ConsumerContainer, which is aliased here as
 * ProducerContainer. It also exposes a settable Repository, an asynchronous completion step, and
 * serialization in both directions. FilterItems and FilterItemsAsync share one parameter list: a
 * container, a loader host, a RefState, a relations value, and a MoveNext callback over that
 * value. They also take two filters, one on name and relation and one on a typed entry and
 * relation, plus an exception handler and a cancellation token.
 */
using System.Threading.Tasks;
using System.Threading;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using System.Collections.Generic;
using ProducerContainer = Zenletia.Common.Store.ConsumerContainer;

namespace Zenletia.Common.Store;

internal interface IProducerContent
{
	ProducerContainer.Producer Producer { get; }
	
	ProducerContainer.Content Content { get; }

	Repository Repository { get; set; }

	Task CompleteAsync();

	/// <summary>
	/// Returns its results synchronously, while FilterItemsAsync below takes the same arguments and
	/// streams its results as an IAsyncEnumerable.
	/// </summary>
	IEnumerable<TResult> FilterItems<TFilterEntry, TRelations, TResult>(
		ProducerContainer container,
		LoaderHost host,
		RefState state,
		TRelations relations,
		ConsumerContainer.MoveNext<TRelations> moveNext,
		ItemFilter filter1,
		ItemFilter<TFilterEntry> filter2,
		ExceptionHandler exceptionHandler,
		CancellationToken cancellationToken
	);

	IAsyncEnumerable<TResult> FilterItemsAsync<TFilterEntry, TRelations, TResult>(
		ProducerContainer container,
		LoaderHost host,
		RefState state,
		TRelations relations,
		ConsumerContainer.MoveNext<TRelations> moveNext,
		ItemFilter filter1,
		ItemFilter<TFilterEntry> filter2,
		ExceptionHandler exceptionHandler,
		CancellationToken cancellationToken
	);

	void Serialize(SerializerContext ctx);

	void Deserialize(SerializerContext ctx);
}
