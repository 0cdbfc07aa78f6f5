/*
 * Wraps a location store as a persisted repository item in one of three forms: a read-only view
 * built from a writable store, or one of two packed layouts recreated by deserialization. Each
 * form forwards serial lookups, locator creation and serialization to the store it wraps.
 * Serializers exported through MEF write the store payload and, when reading it back, pick the
 * packed form from the stored kind byte.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST;

using static LocationStore;


/// <summary>
/// The concrete forms are nested private classes, so instances come from Create or from the
/// exported serializers.
/// </summary>
public abstract class LocationStoreItem: RepositoryItem
{
    /// <summary>
    /// Looks up the location for a serial and returns it by read-only reference; found tells the
    /// caller whether the lookup succeeded.
    /// </summary>
    internal abstract ref readonly AtomLoc GetRef(uint serial, out bool found);

    internal abstract AstLocator GetLocator();

    protected abstract void Serialize(SerializerContext ctx);

    /// <summary>
    /// An empty writable store yields null rather than an empty item; otherwise the store is
    /// converted with ToReadonly and wrapped.
    /// </summary>
    internal static LocationStoreItem? Create(in Writable store)
        => store.IsEmpty ? null : new Readonly(store.ToReadonly());


    private sealed class Readonly: LocationStoreItem
    {
        private LocationStore.Readonly data;

        public Readonly(LocationStore.Readonly data) => this.data = data;

        internal override AstLocator GetLocator() => new AstLocator.Readonly(in this.data);

        internal override ref readonly AtomLoc GetRef(uint serial, out bool found) => ref this.data.GetRef(serial, out found);

        protected override void Serialize(SerializerContext ctx) => this.data.Serialize(ctx);


        /// <summary>
        /// Exported for MEF as a serializer delegate; Delegator binds it to the Readonly type even
        /// though its generic argument is the abstract base.
        /// </summary>
        [Export(typeof(ISerializerDelegate))]
        private class Serializer: Serializer<LocationStoreItem>
        {
            public override Type Delegator => typeof(Readonly);

            public override long Key => 637751942131071576L;

            /// <summary>
            /// The store payload is written before the base serializer runs, and CreateObject reads
            /// it back with LocationStore.Deserialize to choose which object to create.
            /// </summary>
            protected override void Serialize(LocationStoreItem node, SerializerContext ctx)
            {
                node.Serialize(ctx);
                base.Serialize(node, ctx);
            }
            /// <summary>
            /// Left empty because the payload has already been written in Serialize.
            /// </summary>
            protected override void SerializeItem(LocationStoreItem node, SerializerContext ctx)
            {
            }

            /// <summary>
            /// A Readonly item comes back as a packed form rather than as Readonly: kind 1 gives
            /// Packed1 from a jagged AtomLoc array, kind 2 gives Packed2 from a flat one, each with
            /// the start and end values, and any other kind throws.
            /// </summary>
            protected override LocationStoreItem CreateObject(SerializerContext ctx)
            {
                LocationStore.Deserialize(ctx, out (byte Kind, Array Data, uint Start, uint End) data);
                switch (data.Kind)
                {
                    case 1:
                        return new Packed1((AtomLoc[][])data.Data, data.Start, data.End);
                    case 2:
                        return new Packed2((AtomLoc[])data.Data, data.Start, data.End);
                    default:
                        throw new InvalidOperationException($"Invalid {nameof(LocationStore)} kind == {data.Kind}.");
                }
            }
            protected override void DeserializeItem(LocationStoreItem node, SerializerContext ctx)
            {
            }
        }
    }

    private sealed class Packed1: LocationStoreItem
    {
        private LocationStore.Packed1 data;

        public Packed1(AtomLoc[][] data, uint start, uint end)
            => this.data = new (data, start, end);

        internal override AstLocator GetLocator() => new AstLocator.Packed1(in this.data);

        internal override ref readonly AtomLoc GetRef(uint serial, out bool found) => ref this.data.GetRef(serial, out found);

        protected override void Serialize(SerializerContext ctx) => this.data.Serialize(ctx);

        [Export(typeof(ISerializerDelegate))]
        private class Serializer: Serializer<Packed1>
        {
            public override long Key => 637751942539960346L;

            /// <summary>
            /// Unlike the Readonly serializer, the payload is written here in SerializeItem.
            /// </summary>
            protected override void SerializeItem(Packed1 node, SerializerContext ctx) => node.data.Serialize(ctx);
            protected override Packed1 CreateObject(SerializerContext ctx)
            {
                LocationStore.Deserialize(ctx, out (byte Kind, Array Data, uint Start, uint End) data);
                // Only kind 1 is accepted, so data of another layout throws instead of being cast
                // to the wrong array shape.
                return data.Kind == (byte)1
                    ? new Packed1((AtomLoc[][])data.Data, data.Start, data.End)
                    : throw new InvalidOperationException($"Invalid {nameof(LocationStore)} kind == {data.Kind}.");
            }
            
            protected override void DeserializeItem(Packed1 node, SerializerContext ctx)
            {
            }
        }
    }

    private sealed class Packed2: LocationStoreItem
    {
        private LocationStore.Packed2 data;

        public Packed2(AtomLoc[] data, uint start, uint end)
            => this.data = new (data, start, end);

        internal override AstLocator GetLocator() => new AstLocator.Packed2(in this.data);

        internal override ref readonly AtomLoc GetRef(uint serial, out bool found) => ref this.data.GetRef(serial, out found);
        protected override void Serialize(SerializerContext ctx) => this.data.Serialize(ctx);

        [Export(typeof(ISerializerDelegate))]
        private class Serializer: Serializer<Packed2>
        {
            public override long Key => 637751942714697213L;

            protected override void SerializeItem(Packed2 node, SerializerContext ctx) => node.data.Serialize(ctx);
            protected override Packed2 CreateObject(SerializerContext ctx)
            {
                LocationStore.Deserialize(ctx, out (byte Kind, Array Data, uint Start, uint End) data);
                // The same check for kind 2, whose data is a flat AtomLoc array.
                return data.Kind == (byte)2
                    ? new Packed2((AtomLoc[])data.Data, data.Start, data.End)
                    : throw new InvalidOperationException($"Invalid {nameof(LocationStore)} kind == {data.Kind}.");
            }
            protected override void DeserializeItem(Packed2 node, SerializerContext ctx)
            {
            }
        }
    }
}
