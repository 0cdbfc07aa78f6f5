/*
 * Base for repository items that carry a name, a text encoding and an indent string, plus an
 * abstract Language. A null encoding or indent is replaced by Encoding.Default or an empty string,
 * both in the constructor and in the setters, so those two fields stay non-null once set. The
 * nested Serializer writes name, indent and the encoding's code page in that order and reads them
 * back in the same order, rebuilding the encoding with Encoding.GetEncoding.
 */
using System.Text;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store
{
    public abstract class TextItem : RepositoryItem, ITextItem
    {
        string? itemName;
        Encoding encoding;
        string indentStr;

        /// <summary>
        /// Leaves all fields null until DeserializeItem fills them.
        /// </summary>
        protected TextItem()
        {
        }

        protected TextItem(string? itemName, Encoding? encoding, string? indentStr)
        {
            this.itemName = itemName;
            this.encoding = encoding ?? Encoding.Default;
            this.indentStr = indentStr ?? "";
        }

        protected TextItem(TextItem item)
            : this(item.itemName, item.encoding, item.indentStr)
        {
        }

        public abstract string Language { get; }

        public override string GetItemName()
        {
            return itemName!;
        }

        public Encoding Encoding
        {
            get => encoding;
            private protected set => encoding = value ?? Encoding.Default;
        }

        public string IndentString
        {
            get => indentStr;
            private protected set => indentStr = value ?? "";
        }

        protected abstract class Serializer<T> : RepositoryItem.Serializer<T>
            where T : TextItem
        {
            protected override void SerializeItem(T node, SerializerContext ctx)
            {
                ctx.Writer.Write(node.itemName);
                ctx.Writer.Write(node.indentStr);
                ctx.WritePacked((uint)node.encoding.CodePage);
            }

            protected override void DeserializeItem(T node, SerializerContext ctx)
            {
                node.itemName = ctx.Reader.ReadString();
                node.indentStr = ctx.Reader.ReadString();
                node.encoding = Encoding.GetEncoding((int)ctx.ReadPacked());
            }
        }
    }
}
