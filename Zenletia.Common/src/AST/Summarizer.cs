/*
 * Contract for sorting compounds and ambiguous lines into category indexes, as defined by
 * CategoryDefinition. Through CompoundCategory a categorizer sets a node's own category and the
 * category for its children, says whether that children category overrides, and picks a save
 * option.
 */
namespace Zenletia.Common.AST;

using System.Collections.Immutable;
using Miberia.Common.Collections;
using Zenletia.Common.Tools;
using System.Runtime.CompilerServices;

[CLSCompliant(true)]
public interface INodeCategorizer
{
    CategoryDefinition CategoryDefinition { get; }

    void Categorize(ICompound node, ref CompoundCategory category);
    void Categorize(in AmbiguousLineInfo lineInfo, out LineCategory category);
}

public enum CategoryDefinitionOptions : byte
{
    None,
    CategorizeErrors,
    CategorizeAndSaveErrors,
}

public struct CompoundCategory
{
    public byte CategoryIndex;
    public byte ChildrenCategoryIndex;
    public bool OverrideChildrenCategory;
    public CompoundCategoryOptions Options;
}

/// <summary>
/// Empty is an alias of None (0).
/// </summary>
public enum CompoundCategoryOptions : byte
{
    None,
    Save,
    SaveWithLines,
    Empty = None,
}
