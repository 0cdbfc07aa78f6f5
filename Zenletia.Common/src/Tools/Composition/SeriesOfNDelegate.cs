/*
 * Combines several ordered AST visitor handlers into one handler that passes each visitor callback
 * to its parts in turn. The two-part and three-part composites hold their parts in fields and
 * place them by priority when they are built. Composing one more handler moves from two parts to
 * three, and then to an array-backed composite. Each callback except Cleanup asks the context
 * whether a part is enabled for that phase before calling it, while Cleanup reaches every part.
 * The array composite grows either in place or by copy, depending on mayMutate, and
 * CompositionComplete trims its array and reorders the parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools.Composition
{
    /// <summary>
    /// Composite of exactly two handlers, stored with the higher Priority in a. On a tie
    /// (a.Priority equal to b.Priority) they keep their argument order, so the first argument runs
    /// first.
    /// </summary>
    internal class SeriesOf2Delegate<TContext> : IOrderableAstDelegate<TContext>, IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>, IComposedDelegate<IOrderableAstDelegate<TContext>>, IDumpableDelegate where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// Both are set once in the constructor, and a runs before b in every callback.
        /// </summary>
        IOrderableAstDelegate<TContext> a;
        IOrderableAstDelegate<TContext> b;

        internal SeriesOf2Delegate(IOrderableAstDelegate<TContext> a, IOrderableAstDelegate<TContext> b)
        {
            // Greater-or-equal: priorities 5 and 3 keep the order (a, b), and 3 and 3 also keep
            // (a, b).
            if (a.Priority >= b.Priority)
            {
                this.a = a;
                this.b = b;
            }
            else
            {
                this.a = b;
                this.b = a;
            }
        }

        /// <summary>
        /// Throws NotSupportedException for any composite.
        /// </summary>
        Type IWellKnownDelegate.Delegator => throw new NotSupportedException();

        /// <summary>
        /// The composite reports priority 0, whatever its parts' priorities are.
        /// </summary>
        int IOrderableAstDelegate<TContext>.Priority => 0;

        void IDelegate<IAst, TContext>.Action(IAst obj, TContext ctx, uint hLocalCtx)
        {
            // Each part is checked against the context on its own for the Visit phase, so one part
            // can be skipped while the other still runs.
            if (ctx.IsEnabled(a, CompositeDelegateContext.Visit)) a.Action(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Visit)) b.Action(obj, ctx);
        }

        void IVisitorDelegate<IAst, TContext>.AfterChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.AfterChildren)) a.AfterChildren(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.AfterChildren)) b.AfterChildren(obj, ctx);
        }

        void IVisitorDelegate<IAst, TContext>.BeforeChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.BeforeChildren)) a.BeforeChildren(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.BeforeChildren)) b.BeforeChildren(obj, ctx);
        }

        void IVisitorDelegate<IAst, TContext>.Cleanup(IAst obj, TContext ctx, uint hLocalCtx)
        {
            // Cleanup does not consult ctx.IsEnabled, so both parts are cleaned up even when a
            // phase was disabled for them.
            a.Cleanup(obj, ctx);
            b.Cleanup(obj, ctx);
        }

        uint IVisitorDelegate<IAst, TContext>.EnterNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            // The parts' results are ignored, and the caller's hLocalCtx is returned unchanged.
            if (ctx.IsEnabled(a, CompositeDelegateContext.Enter)) a.EnterNode(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Enter)) b.EnterNode(obj, ctx);
            return hLocalCtx;
        }

        void IVisitorDelegate<IAst, TContext>.ExitNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.Exit)) a.ExitNode(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Exit)) b.ExitNode(obj, ctx);
        }

        /// <summary>
        /// Adding a single handler yields a three-part composite, whose constructor places the new
        /// handler by priority among a and b.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IOrderableAstDelegate<TContext> newDelegate, bool mayMutate)
			=> new SeriesOf3Delegate<TContext>(a, b, newDelegate);

        /// <summary>
        /// The other composite's parts come first, with a and b appended after them; nothing is
        /// ordered by priority here.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IComposedDelegate<IOrderableAstDelegate<TContext>> composed, bool mayMutate)
			=> SeriesOfNDelegate<TContext>.Create(composed, a, b);

        /// <summary>
        /// The parts were already ordered at construction, so completion returns this unchanged.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>>.CompositionComplete(IEqualityComparer<object> keyComparer) => this;

        // IComposedDelegate

        bool IComposedDelegate<IOrderableAstDelegate<TContext>>.IsKeyed => false;

        int IComposedDelegate<IOrderableAstDelegate<TContext>>.Count => 2;

        /// <summary>
        /// Any index other than 0, including an out-of-range one, yields b.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposedDelegate<IOrderableAstDelegate<TContext>>.this[int index]
            => index == 0 ? a : b;

        /// <summary>
        /// There is no backing array, so readers must use Count and the indexer.
        /// </summary>
        IOrderableAstDelegate<TContext>[] IComposedDelegate<IOrderableAstDelegate<TContext>>.Parts => null;

        // IDumpableDelegate
        void IDumpableDelegate.Dump(TextWriter output)
        {
            // Writes the full type names in call order, separated by ", ".
            output.Write(a.GetType().FullName);
            output.Write(", ");
            output.Write(b.GetType().FullName);
        }
    }

    /// <summary>
    /// Composite of three handlers, called in field order a, b, c.
    /// </summary>
    internal class SeriesOf3Delegate<TContext> : IOrderableAstDelegate<TContext>, IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>, IComposedDelegate<IOrderableAstDelegate<TContext>>, IDumpableDelegate where TContext : ICompositeAwareContext
    {
        IOrderableAstDelegate<TContext> a;
        IOrderableAstDelegate<TContext> b;
        IOrderableAstDelegate<TContext> c;

        /// <summary>
        /// Inserts c into the pair (a, b); a and b are not compared to each other, so their given
        /// order is kept. Only a strictly greater priority moves c forward, so on a tie c stays
        /// last. Example: priorities a=5, b=3, c=4 fail the first test (4 &gt; 5) and pass the
        /// second (4 &gt; 3), giving the order a, c, b.
        /// </summary>
        internal SeriesOf3Delegate(IOrderableAstDelegate<TContext> a, IOrderableAstDelegate<TContext> b, IOrderableAstDelegate<TContext> c)
        {
            if (c.Priority > a.Priority)
            {
                this.a = c;
                this.b = a;
                this.c = b;
            }
            else if (c.Priority > b.Priority)
            {
                this.a = a;
                this.b = c;
                this.c = b;
            }
            else
            {
                this.a = a;
                this.b = b;
                this.c = c;
            }
        }

        Type IWellKnownDelegate.Delegator  => throw new NotSupportedException();

        int IOrderableAstDelegate<TContext>.Priority => 0;

        void IDelegate<IAst, TContext>.Action(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.Visit)) a.Action(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Visit)) b.Action(obj, ctx);
            if (ctx.IsEnabled(c, CompositeDelegateContext.Visit)) c.Action(obj, ctx);
        }


        void IVisitorDelegate<IAst, TContext>.BeforeChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.BeforeChildren)) a.BeforeChildren(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.BeforeChildren)) b.BeforeChildren(obj, ctx);
            if (ctx.IsEnabled(c, CompositeDelegateContext.BeforeChildren)) c.BeforeChildren(obj, ctx);
        }

        /// <summary>
        /// Returns hLocalCtx unchanged; the parts' return values are discarded.
        /// </summary>
        uint IVisitorDelegate<IAst, TContext>.EnterNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.Enter)) a.EnterNode(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Enter)) b.EnterNode(obj, ctx);
            if (ctx.IsEnabled(c, CompositeDelegateContext.Enter)) c.EnterNode(obj, ctx);
            return hLocalCtx;
        }

        void IVisitorDelegate<IAst, TContext>.ExitNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.Exit)) a.ExitNode(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.Exit)) b.ExitNode(obj, ctx);
            if (ctx.IsEnabled(c, CompositeDelegateContext.Exit)) c.ExitNode(obj, ctx);
        }

        void IVisitorDelegate<IAst, TContext>.AfterChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            if (ctx.IsEnabled(a, CompositeDelegateContext.AfterChildren)) a.AfterChildren(obj, ctx);
            if (ctx.IsEnabled(b, CompositeDelegateContext.AfterChildren)) b.AfterChildren(obj, ctx);
            if (ctx.IsEnabled(c, CompositeDelegateContext.AfterChildren)) c.AfterChildren(obj, ctx);
        }

        /// <summary>
        /// Every part is cleaned up, with no IsEnabled check.
        /// </summary>
        void IVisitorDelegate<IAst, TContext>.Cleanup(IAst obj, TContext ctx, uint hLocalCtx)
        {
            a.Cleanup(obj, ctx);
            b.Cleanup(obj, ctx);
            c.Cleanup(obj, ctx);
        }

         /// <summary>
         /// A fourth handler moves the composite to the array form. The four are stored in this
         /// order and are not sorted until CompositionComplete.
         /// </summary>
         IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IOrderableAstDelegate<TContext> newDelegate, bool mayMutate)
            => SeriesOfNDelegate<TContext>.Create(a, b, c, newDelegate);

        /// <summary>
        /// The parts of composed come first, then a, b and c.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IComposedDelegate<IOrderableAstDelegate<TContext>> composed, bool mayMutate)
            => SeriesOfNDelegate<TContext>.Create(composed, a, b, c);

        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>>.CompositionComplete(IEqualityComparer<object> keyComparer) => this;

        // IComposedDelegate

        bool IComposedDelegate<IOrderableAstDelegate<TContext>>.IsKeyed => false;

        int IComposedDelegate<IOrderableAstDelegate<TContext>>.Count => 3;

        /// <summary>
        /// Every index other than 0 and 1 yields c.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposedDelegate<IOrderableAstDelegate<TContext>>.this[int index] =>
            index == 0 ? a :
            index == 1 ? b :
                         c;

        /// <summary>
        /// There is no backing array here; readers use Count and the indexer.
        /// </summary>
        IOrderableAstDelegate<TContext>[] IComposedDelegate<IOrderableAstDelegate<TContext>>.Parts => null;

        // IDumpableDelegate
        void IDumpableDelegate.Dump(TextWriter output)
        {
            output.Write(a.GetType().FullName);
            output.Write(", ");
            output.Write(b.GetType().FullName);
            output.Write(", ");
            output.Write(c.GetType().FullName);
        }
    }

    /// <summary>
    /// Composite over an array of handlers, where only the first count slots are live and the rest
    /// is spare room for later Compose calls.
    /// </summary>
    internal class SeriesOfNDelegate<TContext> : IOrderableAstDelegate<TContext>, IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>, IComposedDelegate<IOrderableAstDelegate<TContext>>, IDumpableDelegate where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// This array can be longer than count; slots past count are not called.
        /// </summary>
        IOrderableAstDelegate<TContext>[] parts;
        int count;

        private SeriesOfNDelegate(IOrderableAstDelegate<TContext>[] parts, int count)
        {
            this.parts = parts;
            this.count = count;
        }

        internal static SeriesOfNDelegate<TContext> Create(IOrderableAstDelegate<TContext> a, IOrderableAstDelegate<TContext> b,
            IOrderableAstDelegate<TContext> c, IOrderableAstDelegate<TContext> newDelegate)
        {
            // The array starts at ArrayInitialSize slots and four are filled, so count begins at
            // 4.
            var parts = new IOrderableAstDelegate<TContext>[ExtensibleDelegateConstants.ArrayInitialSize];
            parts[0] = a;
            parts[1] = b;
            parts[2] = c;
            parts[3] = newDelegate;
            return new SeriesOfNDelegate<TContext>(parts, 4);
        }

        internal static SeriesOfNDelegate<TContext> Create(IComposedDelegate<IOrderableAstDelegate<TContext>> composed, IOrderableAstDelegate<TContext> a,
            IOrderableAstDelegate<TContext> b = null, IOrderableAstDelegate<TContext> c = null)
        {
            int count = 0;
            IOrderableAstDelegate<TContext>[] parts = null;

            // CopyParts fills parts and count from composed. The fourth argument is the number of
            // handlers appended below: 3 when c is given, 2 when only b is given, otherwise 1.
            SelectorDelegate.CopyParts(
                composed, ref parts, ref count, c != null ? 3 : b != null ? 2 : 1,
                int.MaxValue, null, true);
			// a is always appended after the copied parts, so count is at least 1 on return.
			parts[count++] = a;
			
			// c is appended only when b is also non-null.
			if (b != null)
			{
				parts[count++] = b;
				if (c != null)
					parts[count++] = c;
			}
			
            return new SeriesOfNDelegate<TContext>(parts, count);
        }

        Type IWellKnownDelegate.Delegator => throw new NotSupportedException();

        int IOrderableAstDelegate<TContext>.Priority => 0;

        /// <summary>
        /// Parts run in array order, and each one is checked on its own with IsEnabled for the
        /// Visit phase.
        /// </summary>
        void IDelegate<IAst, TContext>.Action(IAst obj, TContext ctx, uint hLocalCtx)
        {
            for (int i = 0, l = count; i < l; ++i)
            {
                var p = parts[i];
                if (ctx.IsEnabled(p, CompositeDelegateContext.Visit)) p.Action(obj, ctx);
            }
        }

        void IVisitorDelegate<IAst, TContext>.BeforeChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            for (int i = 0, l = count; i < l; ++i)
            {
                var p = parts[i];
                if (ctx.IsEnabled(p, CompositeDelegateContext.BeforeChildren)) p.BeforeChildren(obj, ctx);
            }
        }

        uint IVisitorDelegate<IAst, TContext>.EnterNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            for (int i = 0, l = count; i < l; ++i)
            {
                var p = parts[i];
                if (ctx.IsEnabled(p, CompositeDelegateContext.Enter)) p.EnterNode(obj, ctx);
            }
            // Returns hLocalCtx unchanged; the parts' results are dropped.
            return hLocalCtx;
        }

        void IVisitorDelegate<IAst, TContext>.ExitNode(IAst obj, TContext ctx, uint hLocalCtx)
        {
            {
                for (int i = 0, l = count; i < l; ++i)
                {
                    var p = parts[i];
                    if (ctx.IsEnabled(p, CompositeDelegateContext.Exit)) p.ExitNode(obj, ctx);
                }
            }
        }

        void IVisitorDelegate<IAst, TContext>.AfterChildren(IAst obj, TContext ctx, uint hLocalCtx)
        {
            for (int i = 0, l = count; i < l; ++i)
            {
                var p = parts[i];
                if (ctx.IsEnabled(p, CompositeDelegateContext.AfterChildren)) p.AfterChildren(obj, ctx);
            }
        }

        /// <summary>
        /// Unlike the other callbacks, Cleanup reaches all count parts without asking IsEnabled.
        /// </summary>
        void IVisitorDelegate<IAst, TContext>.Cleanup(IAst obj, TContext ctx, uint hLocalCtx)
        {
            for (int i = 0, l = count; i < l; ++i)
            {
                var p = parts[i];
                p.Cleanup(obj, ctx);
            }
        }

        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IOrderableAstDelegate<TContext> newDelegate, bool mayMutate)
        {
            int pl = parts.Length;
            var p = parts;
            var c = count;

            // When the array is full, its length grows to the next multiple of ArrayInitialSize.
            // With S = ArrayInitialSize, a full array of length 2S becomes 3S, and one trimmed to
            // length S+1 becomes 2S. Array.Resize copies into a new array, so the old one is left
            // as it was. When there is room and mayMutate is false, the array is cloned so that
            // writing the new slot cannot touch the array this instance still reads.
            if (c >= pl) Array.Resize(ref p, (pl / ExtensibleDelegateConstants.ArrayInitialSize + 1) * ExtensibleDelegateConstants.ArrayInitialSize);
            else if (!mayMutate) p = (IOrderableAstDelegate<TContext>[])p.Clone();

            p[c++] = newDelegate;

            // With mayMutate, this instance takes the new array and count and is returned.
            // Otherwise a new composite is built, and this one keeps its old parts and count.
            if (mayMutate)
            {
                parts = p;
                count = c;
                return this;
            }
            else return new SeriesOfNDelegate<TContext>(p, c);
        }

        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>>.Compose(
            IComposedDelegate<IOrderableAstDelegate<TContext>> composed, bool mayMutate)
        {
            var p = parts;
            var c = count;
            // CopyParts receives the current array and count by ref, along with mayMutate, and
            // whatever array and count it leaves become the result below.
            SelectorDelegate.CopyParts(composed, ref p, ref c, 0, int.MaxValue, null, mayMutate);

            if (mayMutate)
            {
                parts = p;
                count = c;
                return this;
            }
            else return new SeriesOfNDelegate<TContext>(p, c);
        }

        /// <summary>
        /// Trims parts to exactly count slots, then reorders them by priority through
        /// DelegateOrdering. This is the only place the array composite orders its parts, since
        /// every earlier Compose call just appends. Afterwards, Parts exposes an array whose length
        /// equals Count.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposableDelegate<IOrderableAstDelegate<TContext>>.CompositionComplete(IEqualityComparer<object> keyComparer)
        {
            Array.Resize(ref parts, count);
            DelegateOrdering.StableSortByPriorityDescending(parts);
            return this;
        }


        // IComposedDelegate

        bool IComposedDelegate<IOrderableAstDelegate<TContext>>.IsKeyed => false;

        int IComposedDelegate<IOrderableAstDelegate<TContext>>.Count => count;

        /// <summary>
        /// The index is not checked against count; only 0 to Count-1 are live parts.
        /// </summary>
        IOrderableAstDelegate<TContext> IComposedDelegate<IOrderableAstDelegate<TContext>>.this[int index] => parts[index];

        /// <summary>
        /// Before CompositionComplete this is the whole backing array, so readers must stop at
        /// Count.
        /// </summary>
        IOrderableAstDelegate<TContext>[] IComposedDelegate<IOrderableAstDelegate<TContext>>.Parts => parts;

        // IDumpableDelegate
        void IDumpableDelegate.Dump(TextWriter output)
        {
            // Writes parts[0] first and prefixes each later name with ", ". Every Create path
            // leaves count at least 1.
            output.Write(parts[0].GetType().FullName);
            for (int i = 1; i < count; ++i)
            {
                output.Write(", ");
                output.Write(parts[i].GetType().FullName);
            }
        }
    }
}
