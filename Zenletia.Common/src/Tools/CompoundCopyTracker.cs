/*
 * Keeps at most one tracker per root compound node, holding the handlers to notify when a node
 * under that root is copied or cloned. Register creates or reuses the root's tracker and returns a
 * token; raising through the token passes the root, the old node, the new node and the clone flag
 * to every handler.
 */
using System.Runtime.CompilerServices;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools
{
    public class CompoundCopyTracker
    {
        /// <summary>
        /// Entries live only while their root key is reachable, so a dropped root also frees its
        /// tracker.
        /// </summary>
        private static readonly ConditionalWeakTable<ICompound, CompoundCopyTracker> trackers = new ConditionalWeakTable<ICompound, CompoundCopyTracker>();
        private readonly ICompound root;
        private CompoundCopyTrackerDelegate handler;
        private readonly object lck = new byte[0];
        private CompoundCopyTracker(ICompound root)
        {
            this.root = root;
        }

        public event CompoundCopyTrackerDelegate Handler
        {
            add
            {
                lock (lck)
                    handler += value;
            }
            remove
            {
                lock (lck)
                    handler -= value;
            }
        }

        internal void Track(ICompound oldNode, ICompound newNode, bool isClone)
        {
            // Reading the delegate once into a local means a concurrent unsubscribe cannot null it
            // between the check and the call.
            var del = handler;
            if (del != null)
                del(root, oldNode, newNode, isClone);
        }

        public static CopyTrackerToken Register(ICompound root, CompoundCopyTrackerDelegate handler)
        {
            var tracker = trackers.GetValue(root, r => new CompoundCopyTracker(r));
            tracker.Handler += handler;

            return new CopyTrackerToken(tracker);
        }

        public static void Unregister(ICompound root, CompoundCopyTrackerDelegate handler)
        {
            var tracker = Get(root);
            if (tracker != null)
                tracker.Handler -= handler;
        }

        /// <summary>
        /// The null check comes first because ConditionalWeakTable rejects a null key.
        /// </summary>
        internal static CompoundCopyTracker Get(ICompound root) => root != null && trackers.TryGetValue(root, out CompoundCopyTracker tracker) ? tracker : null;
    }

    public struct CopyTrackerToken
    {
        private readonly CompoundCopyTracker tracker;

        internal CopyTrackerToken(CompoundCopyTracker tracker)
        {
            this.tracker = tracker;
        }

        /// <summary>
        /// A default token has no tracker, so Raise does nothing.
        /// </summary>
        internal bool IsUnset => tracker == null;

        internal void Raise(ICompound oldNode, ICompound newNode, bool isClone)
        {
            if (tracker != null)
                tracker.Track(oldNode, newNode, isClone);
        }
    }
}
