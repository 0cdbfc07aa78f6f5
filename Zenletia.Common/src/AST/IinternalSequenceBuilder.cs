/*
 * Internal view of a sequence builder that exposes its index, its item list and its list of item
 * builders directly. Lock and Unlock bracket RemoveNoLock and direct work on Items and Builders,
 * and Lock uses the same ref lockTaken shape as the public ISequenceBuilder.
 */
namespace Zenletia.Common.AST;

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Zenletia.Common.Tools;
using Miberia.Common.Collections;

//NOTE: This interface is to be used by our implementation only 
internal interface IInternalSequenceBuilder<TItem> where TItem : IAst
{
    void Lock(ref bool lockTaken);
    void Unlock();

    SequenceIndex<TItem> Index { get; }
    void RemoveNoLock(int itemIndex);
    ArrayList<TItem> Items { get; }
    ArrayList<IAstBuilder<TItem>> Builders { get; }

    TBuilder GetBuilder<T, TBuilder>(int itemIndex, IBuilderFactory<T, TBuilder> factory, ImmutableArray<object> keys) where T : class, TItem where TBuilder : BaseBuilder, IAstBuilder<T>;

    TItem this[int itemIndex] { get; set; }
}
