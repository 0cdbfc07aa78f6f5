/*
 * Small AST helpers: an owner lookup for builder slots, a key pairing a node with a language id, a
 * struct that reads counters by category index, a category index paired with a summarize flag, and
 * a delegate provider that routes each key to the per-language provider stored at its LanguageId.
 */
using System;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.AST {


  internal sealed class AMGVersion {
   private const int Value = 22;
   private const int Max = 22;
  }

  public static class BuilderSlotExt {

    public static TOwner GetOwner<TOwner>(this IBuilderSlot slot, Func<TOwner, bool> predicate = null) => BaseBuilder.GetOwner(slot.Owner, predicate);

  }

  public struct AstKey {

      internal readonly IAst Node;

      internal readonly int LanguageId;

      internal AstKey(IAst node, int languageId) {
        Node = node;
        LanguageId = languageId;
      }

    }

  public struct AmbiguousLineInfo {

    /// <summary>
    /// A negative index counts from the end: with five counters, -1 reads counters[4].
    /// </summary>
    public readonly uint this[short categoryIndex] => counters[categoryIndex < 0 ? counters.Length + categoryIndex : categoryIndex];

    private uint[] counters;

    internal void Init(uint[] counters) => this.counters = counters;

  }

  public struct LineCategory {

    internal readonly short CategoryIndex;

    internal readonly bool Summarize;

    public LineCategory(short categoryIndex, bool summarize) {
      CategoryIndex = categoryIndex;
      Summarize = summarize;
    }

  }

  public class AggregateDelegateProvider<TContext> : IDelegateProvider<AstKey, IAstDelegate<TContext>> {

    private readonly IDelegateProvider<IAst, IAstDelegate<TContext>>[] providers;

    internal AggregateDelegateProvider(IDelegateProvider<IAst, IAstDelegate<TContext>>[] providers) {
      this.providers = providers;
    }

    public IAstDelegate<TContext> GetDelegate(AstKey nodeKey) {
      var index = nodeKey.LanguageId;
      var providerList = providers;
      // A language id past the array end, or a slot with no provider, yields null instead of
      // throwing.
      return index < providerList.Length ? providerList[index]?.GetDelegate(nodeKey.Node) : null;
    }

  }
}
