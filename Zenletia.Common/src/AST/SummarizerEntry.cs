/*
 * Per-node working record for summarizing: self and inner sizes, an inner count, a saved index and
 * category bytes, plus named byte constants.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Tools;
using System.Runtime.CompilerServices;

internal struct SummarizerEntry
{
    public Summary.Categories InnerCategories;
    public uint SelfSize;
    public uint InnerSize;
    public uint InnerCount;
    public uint SavedIndex;
    public byte CategoryIndex;
    public byte ChildrenCategoryIndex;
    public byte InnerCategoriesState;
    public byte Extra;

    public const byte OverrideChildrenCategory = 2;
    public const byte ProcessErrorNode = 243;
}
