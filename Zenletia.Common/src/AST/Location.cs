/*
 * Describes source positions at three levels. AtomLoc is the compact per-token record: it packs
 * columns into 24 bits and stores the end line, end offset and end serial as deltas from the
 * start. LocationStore keeps AtomLocs indexed by serial number. During parsing they are filled
 * through Writable in 64-entry chunks and then frozen into Readonly; they are written as one flat
 * run, which Deserialize reloads either as a flat array or as 512-entry chunks, matching Packed2
 * and Packed1. Location, FullLocation and PrettyPrinterLocation are expanded views built from an
 * AtomLoc, and AstLocatorToken forwards lookups to an AstLocator, answering false when it has
 * none.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;
using Miberia.Common.Text;

namespace Zenletia.Common.AST
{
    /// <summary>A block of contiguous text serving as a basis for a <see cref="VerbatimSpan"/> navigation point. It can be a higher-level element, comment, markers, or a character sequence.</summary>
    public readonly struct Location
    {
        public readonly HSpacing HSpacing;
        public readonly int Line;
        public readonly int Column;
        public readonly int Offset1;
        public readonly int Offset2;
        public readonly ushort VSpacing;
        public Location(int line, int column, int offset1, int offset2, ushort vspacing, HSpacing hspacing)
        {
            this.Line = line;
            this.Column = column;
            this.Offset1 = offset1;
            this.Offset2 = offset2;
            this.VSpacing = vspacing;
            this.HSpacing = hspacing;
        }
        /// <summary>
        /// With atEnd the result is a zero-width point at the token's end: line and column are the
        /// end ones, both offsets equal the end offset and spacing is cleared. Otherwise it starts
        /// at the token, but Offset2 still marks the token's end, so the offsets span the whole
        /// token while only the start line and column are kept.
        /// </summary>
        internal Location(in AtomLoc loc, bool atEnd)
        {
            this.Offset2 = loc.GetOffset2();
            if (atEnd)
            {
                this.Line = loc.GetLine2(); this.Column = loc.GetColumn2();
                this.Offset1 = this.Offset2;
                this.HSpacing = HSpacingFactory.Empty;
                this.VSpacing = 0;
            }
            else
            {
                this.Line = loc.line;
                this.Column = loc.GetColumn1();
                this.Offset1 = loc.offset1;
                this.HSpacing = loc.hspacing;
                this.VSpacing = loc.vspacing;
            }
        }

        public bool IsValid => this.Line > 0;

        /// <summary>
        /// For an invalid location this writes only a 0 marker byte. Otherwise it writes a 1
        /// followed by the packed fields in the order Read expects.
        /// </summary>
        public void Write(SerializerContext ctx)
        {
            var writer = ctx.Writer;
            if (this.Line <= 0)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)1);
                ctx.WritePacked((uint)this.Line);
                ctx.WritePacked((uint)this.Column);
                ctx.WritePacked((uint)this.Offset1);
                ctx.WritePacked((uint)this.Offset2);
                ctx.WritePacked(this.VSpacing);
                ctx.Write(this.HSpacing);
            }
        }
        /// <summary>
        /// Uses the same format as Write, so Read can read back the output of either.
        /// </summary>
        public void Serialize(SerializerContext ctx)
        {
            var writer = ctx.Writer;
            if (this.Line <= 0)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)1);
                ctx.WritePacked((uint)this.Line);
                ctx.WritePacked((uint)this.Column);
                ctx.WritePacked((uint)this.Offset1);
                ctx.WritePacked((uint)this.Offset2);
                ctx.WritePacked(this.VSpacing);
                ctx.Write(this.HSpacing);
            }
        }
        /// <summary>
        /// A 0 marker gives default, which IsValid reports as invalid. The arguments are read in
        /// the order they were written, because C# evaluates them left to right.
        /// </summary>
        public static Location Read(SerializerContext ctx)
        {
            if (ctx.Reader.ReadByte() == 0)
                return default;
            return new Location((int)ctx.ReadPacked(), (int)ctx.ReadPacked(),
                (int)ctx.ReadPacked(), (int)ctx.ReadPacked(), (ushort)ctx.ReadPacked(), (HSpacing)ctx.Read());
        }
    }

    /// <summary>
    /// Like Location, but keeps both ends of a span as lines, columns and offsets, plus the first
    /// and last serial numbers covered.
    /// </summary>
    public readonly struct FullLocation
    {
        public readonly HSpacing HSpacing;
        public readonly int Line, Line2, Column, Column2;
        public readonly int Offset1, Offset2;
        public readonly ushort VSpacing;
        public readonly uint Serial1, Serial2;
        private FullLocation(int line, int line2, int col, int col2, int offset1, int offset2, ushort vspacing, HSpacing hspacing, uint serial1, uint serial2)
        {
            this.Line = line;
            this.Line2 = line2;
            this.Column = col;
            this.Column2 = col2;
            this.Offset1 = offset1;
            this.Offset2 = offset2;
            this.VSpacing = vspacing;
            this.HSpacing = hspacing;
            this.Serial1 = serial1;
            this.Serial2 = serial2;
        }
        /// <summary>
        /// Spans from the start of loc1 to the end of loc2. Serial2 adds loc2's own serial delta to
        /// serial2: with serial2 10 and a stored delta of 3, the span ends at serial 13.
        /// </summary>
        internal FullLocation(uint serial1, in AtomLoc loc1, uint serial2, in AtomLoc loc2)
        {
            this.Line = loc1.line;
            this.Line2 = loc2.GetLine2();
            this.Column = loc1.GetColumn1();
            this.Column2 = loc2.GetColumn2();
            this.Offset1 = loc1.offset1;
            this.Offset2 = loc2.GetOffset2();
            this.VSpacing = loc1.vspacing;
            this.HSpacing = loc1.hspacing;
            this.Serial1 = serial1;
            this.Serial2 = loc2.GetSerial2(serial2);
        }
        /// <summary>
        /// The atEnd form collapses to the token's end point, with both serials equal to serial.
        /// The other form covers the whole token range, up to its last serial.
        /// </summary>
        internal FullLocation(uint serial, in AtomLoc loc, bool atEnd)
        {
            this.Serial1 = serial;
            this.Line2 = loc.GetLine2();
            this.Column2 = loc.GetColumn2();
            this.Offset2 = loc.GetOffset2();
            if (atEnd)
            {
                this.Line = this.Line2; this.Column = this.Column2;
                this.Offset1 = this.Offset2;
                this.VSpacing = 0;
                this.HSpacing = HSpacingFactory.Empty;
                this.Serial2 = this.Serial1;
            }
            else
            {
                this.Line = loc.line;
                this.Column = loc.GetColumn1();
                this.Offset1 = loc.offset1;
                this.VSpacing = loc.vspacing;
                this.HSpacing = loc.hspacing;
                this.Serial2 = loc.GetSerial2(serial);
            }
        }
        public bool IsValid => this.Line > 0;

        /// <summary>
        /// Uses the same marker byte scheme as Location, with the end line, end column and both
        /// serials added.
        /// </summary>
        public void Serialize(SerializerContext ctx)
        {
            var writer = ctx.Writer;
            if (this.Line <= 0)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)1);
                ctx.WritePacked((uint)this.Line);
                ctx.WritePacked((uint)this.Line2);
                ctx.WritePacked((uint)this.Column);
                ctx.WritePacked((uint)this.Column2);
                ctx.WritePacked((uint)this.Offset1);
                ctx.WritePacked((uint)this.Offset2);
                ctx.WritePacked(this.VSpacing);
                ctx.Write(this.HSpacing);
                ctx.WritePacked(this.Serial1);
                ctx.WritePacked(this.Serial2);
            }
        }
        /// <summary>
        /// Reads the fields in the order Serialize wrote them, which is also the parameter order of
        /// the private constructor.
        /// </summary>
        public static FullLocation Read(SerializerContext ctx)
        {
            if (ctx.Reader.ReadByte() == 0)
                return default;
            return new FullLocation((int)ctx.ReadPacked(), (int)ctx.ReadPacked(), (int)ctx.ReadPacked(), (int)ctx.ReadPacked(),
                (int)ctx.ReadPacked(), (int)ctx.ReadPacked(), (ushort)ctx.ReadPacked(), (HSpacing)ctx.Read(), ctx.ReadPacked(), ctx.ReadPacked());
        }
    }

    /// <summary>A struct for storing and looking <see cref="VerbatimSpan"/> instances.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    internal struct PrettyPrinterLocation
    {
        internal HSpacing HSpacing;
        internal int Line1, Line2;
        internal int Offset1, Offset2;
        internal ushort VSpacing;
        internal uint Serial1, Serial2;
        /// <summary>
        /// Fills only lines, offsets, spacing and serials; columns are not carried into the
        /// pretty-printer view.
        /// </summary>
        internal static void GetLocation(uint serial, in AtomLoc loc, ref PrettyPrinterLocation loc2)
        {
            loc2.HSpacing = loc.hspacing;
            loc2.Line1 = loc.line;
            loc2.Line2 = loc.GetLine2();
            loc2.Offset1 = loc.offset1;
            loc2.Offset2 = loc.GetOffset2();
            loc2.VSpacing = loc.vspacing;
            loc2.Serial1 = serial;
            loc2.Serial2 = loc.GetSerial2(serial);
        }
    }
}
namespace Zenletia.Common.AST
{
    /// <summary>
    /// Auto layout lets the runtime reorder the many small fields to reduce padding.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    internal struct AtomLoc
    {
        internal HSpacing hspacing;
        internal int line;
        /// <summary>
        /// Each column is split into a high byte and a low ushort, giving a 24-bit value of at most
        /// 16,777,215.
        /// </summary>
        private byte column1a;
        private ushort column1b;
        private byte column2a;
        private ushort column2b;
        internal int offset1;
        private byte offset2a;
        private ushort offset2b;
        /// <summary>
        /// The last serial covered, stored as an offset from the token's own serial; GetSerial2
        /// adds it back.
        /// </summary>
        private ushort serial2;
        internal ushort vspacing;
        private byte line2a;
        private ushort line2b;
        internal readonly int GetColumn1() => this.column1a << 16 | this.column1b;
        internal readonly int GetColumn2() => this.column2a << 16 | this.column2b;
        /// <summary>
        /// The end offset is stored as a delta from offset1. With offset1 100 and offset2 70000,
        /// the delta 69900 is stored as high byte 1 and low 0x110C, and 100 + 0x1110C gives 70000
        /// back.
        /// </summary>
        internal readonly int GetOffset2() => this.offset1 + (this.offset2a << 16 | this.offset2b);
        internal readonly int GetLine2() => this.line + (this.line2a << 16 | this.line2b);
        internal readonly uint GetSerial2(uint serial1) => serial1 + this.serial2;
        /// <summary>
        /// The start line and start offset are assigned before SetLine2 and SetOffset2, because
        /// those methods store their argument relative to the current start; reordering these steps
        /// would corrupt the deltas.
        /// </summary>
        internal void Fill(Zenletia.Parsers.Coco.Token tk, int line2, int column2)
        {
            this.hspacing = tk.hspacing;
            this.line = tk.line;
            this.SetColumn1(tk.col);
            this.SetColumn2(column2);
            this.offset1 = tk.pos;
            this.SetOffset2(tk.pos2);
            // Resets the serial span to a single token; SetSerial2 can widen it later.
            this.serial2 = 0;
            this.vspacing = tk.vspacing;
            this.SetLine2(line2);
        }
        private void SetColumn1(int col)
        {
            // The checked cast throws OverflowException for columns of 2^24 or more, and for
            // negative columns, whose shifted high part is negative.
            this.column1a = checked((byte)(col >> 16));
            this.column1b = (ushort)col;
        }
        internal void SetColumn2(int col)
        {
            this.column2a = checked((byte)(col >> 16));
            this.column2b = (ushort)col;
        }
        internal void SetSerial2(uint serial1, uint serial2)
        {
            // The span from serial1 to serial2 must fit in a ushort (at most 65,535), and serial2
            // must not come before serial1, or the checked conversion throws.
            this.serial2 = checked((ushort)(serial2 - serial1));
        }
        internal void SetLine2(int line2)
        {
            // Uses the same 24-bit delta scheme as the end offset; an end line before the start
            // line makes the delta negative, and the cast throws.
            line2 -= this.line;
            this.line2a = checked((byte)(line2 >> 16));
            this.line2b = (ushort)line2;
        }
        internal void SetOffset2(int offset2)
        {
            offset2 -= this.offset1;
            this.offset2a = checked((byte)(offset2 >> 16));
            this.offset2b = (ushort)offset2;
        }
        /// <summary>
        /// High bytes are written raw and the other values packed; Deserialize reads the fields
        /// back in exactly this order.
        /// </summary>
        public void Serialize(SerializerContext ctx)
        {
            ctx.Write(this.hspacing);
            ctx.WritePacked((uint)this.line);
            ctx.Writer.Write(this.column1a);
            ctx.WritePacked(this.column1b);
            ctx.Writer.Write(this.column2a);
            ctx.WritePacked(this.column2b);
            ctx.WritePacked((uint)this.offset1);
            ctx.Writer.Write(this.offset2a);
            ctx.WritePacked(this.offset2b);
            ctx.WritePacked(this.serial2);
            ctx.WritePacked(this.vspacing);
            ctx.Writer.Write(this.line2a);
            ctx.WritePacked(this.line2b);
        }
        public void Deserialize(SerializerContext ctx)
        {
            this.hspacing = (HSpacing)ctx.Read();
            this.line = (int)ctx.ReadPacked();
            this.column1a = ctx.Reader.ReadByte();
            this.column1b = (ushort)ctx.ReadPacked();
            this.column2a = ctx.Reader.ReadByte();
            this.column2b = (ushort)ctx.ReadPacked();
            this.offset1 = (int)ctx.ReadPacked();
            this.offset2a = ctx.Reader.ReadByte();
            this.offset2b = (ushort)ctx.ReadPacked();
            this.serial2 = (ushort)ctx.ReadPacked();
            this.vspacing = (ushort)ctx.ReadPacked();
            this.line2a = ctx.Reader.ReadByte();
            this.line2b = (ushort)ctx.ReadPacked();
        }
    }
}
namespace Zenletia.Common.AST
{
    /// <summary>
    /// A default token has no locator and behaves as empty: every lookup returns false.
    /// </summary>
    public struct AstLocatorToken
    {
        private readonly AstLocator locator;
        internal AstLocatorToken(AstLocator locator) => this.locator = locator;
        internal bool IsEmpty => this.locator == null;
        /// <summary>
        /// When the token is empty this returns false with a default location, so callers must
        /// check the result before using loc.
        /// </summary>
        internal readonly bool GetLocation(uint serial, out Location loc, bool atEnd = false)
        {
            if (this.locator != null)
                return this.locator.GetLocation(serial, out loc, atEnd);
            loc = default;
            return false;
        }
        internal readonly bool GetLocation(uint serial, out FullLocation loc, bool atEnd = false)
        {
            if (this.locator != null)
                return this.locator.GetLocation(serial, out loc, atEnd);

            loc = default;
            return false;
        }
        internal bool GetLocation(uint serial1, uint serial2, out FullLocation loc)
        {
            if (this.locator != null)
                return this.locator.GetLocation(serial1, serial2, out loc);

            loc = default;
            return false;
        }
        /// <summary>
        /// Unlike the other overloads, an empty token leaves loc untouched here.
        /// </summary>
        internal readonly bool GetLocation(uint serial, ref PrettyPrinterLocation loc)
        {
            if (this.locator != null)
            {
                return this.locator.GetLocation(serial, ref loc);
            }
            return false;
        }
        /// <summary>
        /// An empty token stays empty through the null-conditional call.
        /// </summary>
        internal readonly AstLocatorToken ToLoaded() => new AstLocatorToken(this.locator?.ToLoaded());
    }

    /// <summary>A layered data structure that caches locations by serial number obtained from a <see cref="SourceToken"/>.</summary>
    internal struct LocationStore
    {
        /// <summary>
        /// Writable and Readonly use 64-entry chunks: the low 6 bits of the serial's offset from
        /// start select the entry, and the remaining bits select the chunk.
        /// </summary>
        private const int LowIndexBits = 6;
        internal const int ArraySize = 64;
        private const int LowIndexMask = 63;

        /// <summary>
        /// Writes start and end, then the entries from start to end as one unbroken run with no
        /// chunk boundaries, so the reader can split them differently. It walks first, then
        /// data[1], data[2] and so on, taking at most the remaining count from each: with start 1
        /// and end 100, 64 entries come from the first chunk and 36 from the second. Every chunk up
        /// to the one holding end must exist. When a flat first array holds all the entries, data
        /// is never touched.
        /// </summary>
        private static void Serialize(uint start, uint end, AtomLoc[] first, AtomLoc[][] data, SerializerContext ctx)
        {
            ctx.Writer.Write(start);
            ctx.Writer.Write(end);
            uint count = end - start + 1;
            var arr = first;
            for (var i = 1; ; arr = data[i++])
            {
                int n = arr.Length;
                if (n > count)
                    n = (int)count;
                for (int j = 0; j < n; ++j, --count)
                    arr[j].Serialize(ctx);
                if (count == 0)
                    return;
            }
        }
        /// <summary>
        /// Fewer than 2048 entries become one flat array, tagged 2. Larger runs are cut into
        /// 512-entry chunks, tagged 1, where only the last chunk can be shorter: 3000 entries give
        /// 5 full chunks plus one of 440.
        /// </summary>
        public static void Deserialize(SerializerContext ctx, out (byte, Array, uint start, uint end) md)
        {
            md.start = ctx.Reader.ReadUInt32();
            md.end = ctx.Reader.ReadUInt32();
            int count = (int)(md.end - md.start) + 1;
            if (count < 2048)
            {
                var arr = new AtomLoc[count];
                for (int i = 0; i < count; ++i)
                    arr[i].Deserialize(ctx);
                md.Item1 = 2; md.Item2 = arr;
            }
            else
            {
                var arr = new AtomLoc[(count / Packed1.ArraySize) + (count % Packed1.ArraySize != 0 ? 1 : 0)][];
                for (int i = 0; count > 0; count -= Packed1.ArraySize, ++i)
                {
                    const int ArraySize = Packed1.ArraySize;
                    int n = ArraySize;
                    if (n > count)
                        n = count;
                    ref var array = ref arr[i];
                    array = new AtomLoc[n];
                    for (int j = 0; j < n; ++j)
                        array[j].Deserialize(ctx);
                }
                md.Item1 = 1; md.Item2 = arr;
            }
        }
        internal struct Writable
        {
            private AtomLoc[][] data;
            private uint start, end;
            /// <summary>
            /// Start must be nonzero because an end of 0 marks the store as empty. The chunk table
            /// begins with 8 slots, room for 512 serials before it has to grow.
            /// </summary>
            public Writable(uint start)
            {
                if (start == 0)
                    throw new ArgumentException("Can't be zero.", nameof(start));
                this.start = start; this.end = 0;
                this.data = new AtomLoc[8][];
            }
            public readonly bool IsEmpty => this.end == 0;
            /// <summary>
            /// Passing exists as true makes this a lookup: a serial outside start..end sets exists
            /// to false and returns a null ref. Otherwise end is raised to cover the serial and a
            /// missing chunk is allocated; in that case a serial below start throws.
            /// </summary>
            public ref AtomLoc GetRef(uint serial, ref bool exists)
            {
                if (exists && !(exists = serial >= this.start && serial <= this.end))
                    return ref Unsafe.NullRef<AtomLoc>();

                if (serial > this.end)
                    this.end = serial;
                if (serial < this.start)
                    throw new IndexOutOfRangeException();

                // With start 1 and serial 130, k is 129, which maps to entry 1 of chunk 2.
                uint k = serial - this.start;
                uint lowIndex = k & LowIndexMask;
                k >>= LowIndexBits;

                // The chunk table is doubled at most once per call, which covers any chunk index
                // below twice its current length.
                if (k >= this.data.Length)
                    Array.Resize(ref this.data, this.data.Length << 1);

                var array = this.data[k];
                if (array == null)
                    this.data[k] = array = new AtomLoc[ArraySize];
                return ref array[lowIndex];
            }
            /// <summary>
            /// Throws when the store is empty. Otherwise it nulls the chunk slots after index end
            /// &gt;&gt;&gt; 6 (slots 4 onward for end 200) and hands the same chunk table to
            /// Readonly without copying it.
            /// </summary>
            public Readonly ToReadonly()
            {
                if (this.end == 0)
                    throw new InvalidOperationException("Location store is empty.");
                int i = (int)this.end >>> LowIndexBits, n = this.data.Length - 1 - i;
                if (n > 0)
                    Array.Clear(this.data, i + 1, n);
                return new Readonly(this.data, this.start, this.end);
            }
            /// <summary>
            /// Lets foreach visit every serial from start to end by reference, so entries can be
            /// updated in place. An empty store yields nothing, because start is at least 1.
            /// </summary>
            public RefLocationEnumerator GetEnumerator()
            {
                return new RefLocationEnumerator(this.data, this.start, this.end);
            }
            internal struct RefLocationEnumerator
            {
                private readonly AtomLoc[][] data;
                private readonly uint start;
                private readonly uint end;
                private uint current;
                /// <summary>
                /// Starting at start - 1 can't underflow, because a Writable store never has a
                /// start of 0.
                /// </summary>
                public RefLocationEnumerator(AtomLoc[][] data, uint start, uint end)
                {
                    this.data = data;
                    this.start = start;
                    this.current = start - 1;
                    this.end = end;
                }
                /// <summary>
                /// Starts one before start and stops after end, so the entry at end itself is
                /// visited.
                /// </summary>
                public bool MoveNext() => ++this.current <= this.end;
                public ref AtomLoc Current
                {
                    get
                    {
                        // Uses the same 64-entry split as GetRef, and expects every chunk in range
                        // to be allocated.
                        var i = this.current - this.start;
                        uint lowIndex = i & LowIndexMask;
                        return ref this.data[i >>= LowIndexBits][lowIndex];
                    }
                }
            }
        }
        internal struct Readonly
        {
            private readonly AtomLoc[][] data;
            private readonly uint start;
            private readonly uint end;
            public Readonly(AtomLoc[][] data, uint start, uint end)
            {
                this.start = start; this.end = end;
                this.data = data;
            }
            public void Serialize(SerializerContext ctx) => LocationStore.Serialize(this.start, this.end, this.data?[0], this.data, ctx);

            /// <summary>
            /// found is false both for a serial outside start..end and for a serial whose chunk was
            /// never allocated. The returned null ref must not be read unless found is true.
            /// </summary>
            public readonly ref readonly AtomLoc GetRef(uint serial, out bool found)
            {
                var array = (found = serial >= this.start && serial <= this.end) ? this.data[(serial - this.start) >> LowIndexBits] : null;
                if (found = array != null)
                    return ref array[(serial - this.start) & LowIndexMask];
                return ref Unsafe.NullRef<AtomLoc>();
            }
        }

        /// <summary>
        /// A read-only view over 512-entry chunks, the layout Deserialize produces for 2048 or more
        /// entries. Every chunk is present in that layout, so GetRef indexes without a null check:
        /// serial start + 1000 maps to entry 488 of chunk 1.
        /// </summary>
        internal struct Packed1
        {
            private const int LowIndexBits = 9;
            internal const int ArraySize = 512;
            private const int LowIndexMask = ~((-1) << LowIndexBits);
            private readonly AtomLoc[][] data;
            private readonly uint start;
            private readonly uint end;
            public Packed1(AtomLoc[][] data, uint start, uint end)
            {
                this.start = start; this.end = end;
                this.data = data;
            }
            public void Serialize(SerializerContext ctx) => LocationStore.Serialize(this.start, this.end, this.data[0], this.data, ctx);

            public readonly ref readonly AtomLoc GetRef(uint serial, out bool found)
            {
                if (found = serial >= this.start && serial <= this.end)
                    return ref this.data[(serial - this.start) >> LowIndexBits][(serial - this.start) & LowIndexMask];
                return ref Unsafe.NullRef<AtomLoc>();
            }
        }
        /// <summary>
        /// A view over one flat array, the layout Deserialize produces for fewer than 2048 entries.
        /// Serialize passes this array as first with no chunk table, so the shared writer stops
        /// after it.
        /// </summary>
        internal struct Packed2
        {
            private readonly AtomLoc[] data;
            private readonly uint start;
            private readonly uint end;

            internal Packed2(AtomLoc[] data, uint start, uint end)
            {
                this.data = data; this.start = start; this.end = end;
            }
            public void Serialize(SerializerContext ctx) => LocationStore.Serialize(this.start, this.end, this.data, null, ctx);

            public readonly ref readonly AtomLoc GetRef(uint serial, out bool found)
            {
                if (found = serial >= this.start && serial <= this.end)
                    return ref this.data[serial - this.start];
                return ref Unsafe.NullRef<AtomLoc>();
            }
        }
    }
}
