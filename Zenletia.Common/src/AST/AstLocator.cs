/*
 * Maps token serials to source locations through several interchangeable stores, and writes and
 * reads those locators. Each GetLocation overload asks the subclass's GetRef for a reference to an
 * AtomLoc and builds the requested location form only when it was found. HardRef and OnDemand
 * reach their data through a LocationStoreItem, the latter fetching it from a Repository on first
 * use; Writable collects locations while parsing, and Readonly, Packed1 and Packed2 wrap finished
 * stores. Only HardRef and OnDemand override Kind, so Serialize throws for every other subclass.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;
using Zenletia.Common.Tools;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.AST 
{
    public abstract class AstLocator
    {
        //Must be a single byte for now
        private const byte Null = 0;
        private const byte NonSerializable = 1;
        private const byte HardRefKind = 2;
        private const byte LazyRefKind = 3;

        /// <summary>
        /// Returns a reference into the backing store; when found is false the reference must not
        /// be read, which is why each GetLocation overload checks found before using it.
        /// </summary>
        private protected abstract ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found);

        internal bool GetLocation(uint serial, out Location loc, bool atEnd = false)
        {
            ref readonly var a = ref GetRef(serial, out var found);
            loc = found ? new Location(in a, atEnd) : default;
            return found;
        }

        internal bool GetLocation(uint serial, out FullLocation loc, bool atEnd = false)
        {
            ref readonly var a = ref GetRef(serial, out var found);
            loc = found ? new FullLocation(serial, in a, atEnd) : default;
            return found;
        }

        /// <summary>
        /// Spans from the start of the first serial to the end of the second.
        /// </summary>
        internal bool GetLocation(uint serial1, uint serial2, out FullLocation loc)
        {
            // Both serials must be found; if either is missing the result is default and false is
            // returned, even when the other lookup succeeded.
            ref readonly var a = ref GetRef(serial1, out var found1);
            ref readonly var b = ref GetRef(serial2, out var found2);
            loc = found1 && found2 ? new FullLocation(serial1, in a, serial2, in b) : default;
            return found1 && found2;
        }

        internal bool GetLocation(uint serial, ref PrettyPrinterLocation loc)
        {
            ref readonly var a = ref GetRef(serial, out var found);
            if (found)
                PrettyPrinterLocation.GetLocation(serial, in a, ref loc);
            return found;
        }

        /// <summary>
        /// Converts the instance into a fully loaded one.
        /// </summary>
        internal abstract AstLocator ToLoaded();

        /// <summary>
        /// Returns NonSerializable if the instance is non-serializable, otherwise returns identifier byte.
        /// </summary>
        private protected virtual byte Kind => NonSerializable;

        protected virtual AstLocator Serialize(SerializerContext ctx) => throw new System.NotSupportedException();

        internal static void Serialize(ref AstLocator node, SerializerContext ctx)
        {
            // A null locator is written as the single Null byte, which Deserialize maps back to
            // null.
            if (node == null)
                ctx.Writer.Write(Null);
            else
            {
                byte kind = node.Kind;
                if (kind == NonSerializable)
                    throw new System.InvalidOperationException($"{node.GetType().Name} is not serializable.");

                // The kind byte goes before the subclass payload so Deserialize can pick
                // HardRef.Read or OnDemand.Read from it.
                ctx.Writer.Write(node.Kind);
                // The subclass may return a different instance, and through the ref parameter it
                // replaces the caller's field: a HardRef becomes an OnDemand when the context
                // holds a Repository.
                node = node.Serialize(ctx);
            }
        }

        internal static AstLocator Deserialize(SerializerContext ctx)
        {
            switch (ctx.Reader.ReadByte())
            {
                case Null:
                    return null;
                case HardRefKind: return HardRef.Read(ctx);
                case LazyRefKind: return OnDemand.Read(ctx);
                default:
                    // Any other byte, including NonSerializable, is rejected because Serialize
                    // never writes it.
                    throw new System.InvalidOperationException("Unknown AstLocator mark.");
            }
        }

        internal static AstLocator Create(LocationStoreItem item) => item == null ? null : new HardRef(item);

        private sealed class HardRef : AstLocator
        {
            private readonly LocationStoreItem item;

            public HardRef(LocationStoreItem item) => this.item = item;

            private protected override byte Kind => HardRefKind;

            /// <summary>
            /// On a HardRef this asks the held item for its locator; OnDemand does the same once
            /// its item is loaded.
            /// </summary>
            internal override AstLocator ToLoaded() => item.GetLocator();

            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found) => ref item.GetRef(serial, out found);

            protected override AstLocator Serialize(SerializerContext ctx)
            {
                // Without a Repository in the context the whole store item is written inline after
                // a 0 byte; with one, only its UniqueId follows a 1 byte and the item is retrieved
                // later.
                var repo = ctx.GetValue<Repository>();
                if (repo == null)
                {
                    ctx.Writer.Write((byte)0);
                    ctx.Write(item);
                    return this;
                }
                ctx.Writer.Write((byte)1);
                UniqueId id = item.Id;
                ctx.WriteValue(in id);
                // The returned OnDemand holds only the id and repository, not the item itself.
                return new OnDemand(id, repo);
            }

            internal static AstLocator Read(SerializerContext ctx)
            {
                switch (ctx.Reader.ReadByte())
                {
                    // Mirrors HardRef.Serialize: 0 means an inline item, any other byte means a
                    // UniqueId resolved through the context's Repository.
                    case 0:
                        return new HardRef((LocationStoreItem)ctx.Read());
                    default:
                        UniqueId id = default;
                        ctx.ReadValue(ref id);
                        return new OnDemand(id, ctx.GetValue<Repository>());
                }
            }
        }

        private sealed class OnDemand : AstLocator
        {
            private readonly Repository repo;
            private UniqueId id;
            private LocationStoreItem item = null;

            //Constructor for serialization
            private OnDemand(Repository repo) => this.repo = repo ?? throw new System.ArgumentNullException(nameof(repo));

            public OnDemand(UniqueId id, Repository repo) : this(repo) => this.id = id;

            private protected override byte Kind => LazyRefKind;

            /// <summary>
            /// Loads the item from the repository on first access and keeps it in item, so later
            /// calls reuse it.
            /// </summary>
            private LocationStoreItem Item
            {
                get
                {
                    var i = item;
                    if (i == null)
                        i = item = (LocationStoreItem)repo.Retrieve(id, null, default);
                    return i;
                }
            }

            internal override AstLocator ToLoaded() => Item.GetLocator();

            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found) => ref Item.GetRef(serial, out found);

            protected override AstLocator Serialize(SerializerContext ctx)
            {
                ctx.WriteValue(in id);
                return this;
            }

            internal static AstLocator Read(SerializerContext ctx)
            {
                // Uses the private constructor so the Repository is checked before anything is
                // read, then fills id in place; a context without a Repository throws
                // ArgumentNullException.
                OnDemand instance = new(ctx.GetValue<Repository>());
                ctx.ReadValue(ref instance.id);
                return instance;
            }
        }

        internal sealed class Writable : AstLocator
        {
            private LocationStore.Writable data;

            internal Writable(uint serial) => data = new(serial);

            public LocationStore.Writable.RefLocationEnumerator GetEnumerator() => data.GetEnumerator();

            /// <summary>
            /// Passes false as the flag, unlike the lookups in GetRef and Combine that preset it to
            /// true, then fills the entry for the token's first serial from the token and the given
            /// line and column.
            /// </summary>
            internal void SaveLocation(Token tk, int line, int col)
            {
                bool located = false;

                ref var loc = ref data.GetRef(tk.serial1, ref located);

                loc.Fill(tk, line, col);
            }

            /// <summary>
            /// Extends the location at serial1a to end where serial1b ends: its second serial,
            /// column, line and offset are copied from b, so a spans from its own start to b's end.
            /// </summary>
            internal void Combine(uint serial1a, uint serial1b)
            {
                bool found1 = true;
                bool found2 = true;

                ref AtomLoc a = ref data.GetRef(serial1a, ref found1);
                ref AtomLoc b = ref data.GetRef(serial1b, ref found2);

                // Both serials must already be in the store; Combine never adds entries.
                if (!found1 || !found2)
                    throw new System.InvalidOperationException("Token not found in location store.");

                a.SetSerial2(serial1a, b.GetSerial2(serial1b));
                a.SetColumn2(b.GetColumn2());
                a.SetLine2(b.GetLine2());
                a.SetOffset2(b.GetOffset2());
            }

            /// <summary>
            /// Writable, Readonly, Packed1 and Packed2 already hold their data, so ToLoaded returns
            /// the instance itself.
            /// </summary>
            internal override AstLocator ToLoaded() => this;

            /// <summary>
            /// A lookup only: a serial out of the store's range is not found.
            /// </summary>
            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found)
            {
                found = true;
                return ref data.GetRef(serial, ref found);
            }

            internal ref LocationStore.Writable GetData() => ref data;
        }

        internal sealed class Readonly : AstLocator
        {
            private Zenletia.Common.AST.LocationStore.Readonly data;

            internal Readonly(in LocationStore.Readonly data) => this.data = data;

            internal override AstLocator ToLoaded() => this;

            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found) => ref data.GetRef(serial, out found);
        }

        internal sealed class Packed1 : AstLocator
        {
            private Zenletia.Common.AST.LocationStore.Packed1 data;

            internal Packed1(in LocationStore.Packed1 data) => this.data = data;

            internal override AstLocator ToLoaded() => this;

            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found) => ref data.GetRef(serial, out found);
        }

        internal sealed class Packed2 : AstLocator
        {
            private Zenletia.Common.AST.LocationStore.Packed2 data;

            internal Packed2(in LocationStore.Packed2 data) => this.data = data;

            internal override AstLocator ToLoaded() => this;

            private protected override ref readonly AtomLoc GetRef(uint serial, [System.Diagnostics.CodeAnalysis.UnscopedRef] out bool found) => ref data.GetRef(serial, out found);
        }

    }


}
