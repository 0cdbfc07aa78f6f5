/*
 * Builds size, count, category and line statistics for a compound syntax tree in one pre-order
 * walk: Summarizer receives enter, exit, atom and comment callbacks from Navigator, and
 * ComputeSummary returns the result as a Summary. On entering a compound it asks the categorizer
 * for the node's category and whether to save the node as an Item. Each atom's text length becomes
 * its owner's self size and, through SaveLineInfo, a per-line character count by category. On
 * exit, sizes and categories roll up into the parent entry and into a per-language, per-type
 * CompoundClass, and saved nodes become Items. Category indices put the single categories first,
 * then the error and comment slots, then multi-definition categories whose member lists live in
 * CategoryDefinition.Values.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Zenletia.Common.AST.PackedArray;
using System.Collections.Immutable;

namespace Zenletia.Common.AST;

/// <summary>
/// Holds mutable traversal state that ComputeSummary does not reset, so one instance built by the
/// constructor serves one summary and is passed by ref to the navigator.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal struct Summarizer<TCategorizer> : INavigatorDelegate3<SummarizerEntry>, INavigatorDelegate2<SummarizerEntry>, INavigatorDelegate1<SummarizerEntry> where TCategorizer : INodeCategorizer
{
    /// <summary>
    /// Fractional bits kept in line character counts when multi-definition categories exist, so a
    /// count split among members keeps precision; UpdateLineTotals shifts it back out.
    /// </summary>
    private const int SplittedCountShift = 8;
    /// <summary>
    /// High bit of SavedIndex marks an item that also collects line totals; the low bits hold the
    /// slot plus one, so 0 means not saved. Example: with two slots already taken, a SaveWithLines
    /// request stores 3 | SaveWithLinesMask, and SaveItem recovers slot 2.
    /// </summary>
    private const uint SaveWithLinesMask = 1u << 31;

    /// <summary>
    /// Single categories plus the two predefined slots; any index at or above it denotes a
    /// multi-definition category.
    /// </summary>
    private readonly byte categoryCount;
    internal readonly byte CommentCategoryIndex;

    // New category definition
    private CategoryDefinition categoryDefinition;

    // Configuration
    private TCategorizer categorizer;
    private AstLocatorToken locator;

    // Summary information
    private Summary.Categories categoryTotals = new();
    /// <summary>
    /// Per-language class tables indexed by LanguageServices.Id, grown on demand in GetClassData.
    /// </summary>
    private Summary.Language[] langData = null;
    /// <summary>
    /// Created at the first saved item; each item is stored at its SavedIndex minus one.
    /// </summary>
    private ImmutableArray<Summary.Item>.Builder items = null;
    /// <summary>
    /// Number of save slots handed out so far, in entry (pre-order) order.
    /// </summary>
    private int savedItemsCounter = 0;
    /// <summary>
    /// Set only when the root exits.
    /// </summary>
    private uint globalSize = 0, globalCount = 0;

    // Summary information - Lines
    private uint[] lineData;
    private Summary.LineTotals lineTotals = new();
    /// <summary>
    /// Line of the latest fragment; 0 means no fragment has been seen.
    /// </summary>
    private uint currentLineNumber = 0;
    /// <summary>
    /// short.MaxValue means no fragment yet on the current line, a category index means every
    /// fragment so far had that one category, and -1 means mixed or split, which CategorizeLine
    /// resolves.
    /// </summary>
    private short latestCategoryIndex = 0;
    private readonly byte errorCategoryIndex;

    // Saved line info items delegation
    private (Summary.LineTotals totals, uint firstLine, uint[] totalsByCategory)[] itemLines = null;
    private int itemLinesCount = 0;
    /// <summary>
    /// Per language and compound type, how many nodes of that type are currently open; EndNode uses
    /// it to detect nesting.
    /// </summary>
    private ushort[][] nestingControl = null;
    private LanguageServices services;

    internal Summarizer(TCategorizer categorizer, AstLocatorToken locator)
    {
        this.categorizer = categorizer;
        this.locator = locator;

        categoryDefinition = categorizer.CategoryDefinition;
        categoryCount = categoryDefinition.SingleDefinitionCount;
        if (categoryCount < 1)
            throw new InvalidOperationException($"{nameof(CategoryDefinition.SingleDefinitionCount)} must be greater than 0.");
        // Example: 3 single categories give categoryCount 5, with 0 to 2 for them, 3 for errors
        // and 4 for comments.
        categoryCount += Summary.PredefinedCategoryCount;

        // In that example (byte)(5 + -2) is 3 and (byte)(5 + -1) is 4, so the predefined slots
        // close the single range.
        errorCategoryIndex = (byte)(categoryCount + Summary.ErrorCategoryIndex);
        CommentCategoryIndex = (byte)(categoryCount + Summary.CommentCategoryIndex);

        lineTotals = new();
        lineData = new uint[categoryCount];

        categoryTotals = new();
        categoryTotals.Init(categoryCount);
        langData = null;
        items = null;
        savedItemsCounter = 0;
        currentLineNumber = globalCount = globalSize = 0;
        latestCategoryIndex = 0;

        itemLines = null;
        itemLinesCount = 0;
        nestingControl = null;
        services = null!;
    }

    /// <summary>
    /// FinishLine(0) closes the last line, which no later line change would close. MoveToImmutable
    /// requires Count to equal Capacity, so otherwise the builder is copied.
    /// </summary>
    public Summary ComputeSummary(Compound node)
    {
        // Supplies the end-of-line finder that OnAtom uses for multi-line atoms.
        services = node.Services;
        var navigator = default(Navigator<SummarizerEntry>);
        navigator.ForeachNLR(node, ref this);
        FinishLine(0);

        return new Summary(
            globalSize, globalCount, langData!, in categoryTotals, in lineTotals,
            items is null ? ImmutableArray<Summary.Item>.Empty :
                items.Count == items.Capacity ? items.MoveToImmutable() : items.ToImmutable(),
            categoryCount);
    }

    /// <summary>
    /// Every field of the entry is reset first, so no value left in it can carry over;
    /// InnerCategories is cleared in place rather than dropped.
    /// </summary>
    void INavigatorDelegate1<SummarizerEntry>.EnterCompound(ref Navigator<SummarizerEntry> navigator, ref Navigator<SummarizerEntry>.Entry entry)
    {
        ref var stackData = ref entry.Data;
        stackData.InnerCategories.Clear();
        stackData.InnerCategoriesState = 0;
        stackData.InnerSize = stackData.InnerCount = stackData.SelfSize = 0;
        stackData.CategoryIndex = 0;
        stackData.ChildrenCategoryIndex = 0;
        stackData.SavedIndex = 0;
        stackData.Extra = 0;

        var node = Unsafe.As<Compound>(entry.node);
        // The open count must be raised before any early return below, because ExitCompound always
        // calls EndNode.
        StartNode(node);
        if (node.IsError)
        {
            // With CategorizeAndSaveErrors the error node keeps any save the categorizer requests.
            // With CategorizeErrors it is categorized, but any save slot it took is handed back.
            // With other options it only gets the error slot, and the categorizer is not asked.
            bool saveErrors = categoryDefinition.Options == CategoryDefinitionOptions.CategorizeAndSaveErrors;
            bool categorizeError = saveErrors || categoryDefinition.Options == CategoryDefinitionOptions.CategorizeErrors;
            if (categorizeError)
            {
                SetCategory(node, ref stackData, errorCategoryIndex);

                if (saveErrors)
                {
                    if (stackData.SavedIndex > SaveWithLinesMask)
                        SetupItemLines();
                }
                else if (stackData.SavedIndex != 0) // No save
                {
                    // Returns the slot SetCategory just took, so the next saved item gets that
                    // position and no gap is left.
                    savedItemsCounter--;
                    stackData.SavedIndex = 0;
                }

                // ExitCompound then counts the self size in the error category and also in
                // whatever category the categorizer chose.
                stackData.Extra = SummarizerEntry.ProcessErrorNode;
            }
            else
                stackData.CategoryIndex = errorCategoryIndex;
        }
        else
        {
            // A comment compound puts itself and, through the override flag, every descendant in
            // the comment category without asking the categorizer.
            if ((node.Kind & AstKind.Comment) != 0)
            {
                stackData.Extra = SummarizerEntry.OverrideChildrenCategory;
                stackData.ChildrenCategoryIndex = stackData.CategoryIndex = CommentCategoryIndex;
            }
            else if (stackData.Extra != SummarizerEntry.OverrideChildrenCategory)
            {
                var parentCat = byte.MaxValue;
                // The root has no owner and passes byte.MaxValue, which SetCategory hands to the
                // categorizer unchanged.
                ref var p = ref navigator.GetOwner(ref entry, out var hasParent);
                if (hasParent)
                {
                    // An overriding parent imposes its children category here and, through the
                    // copied flag, on deeper descendants; the categorizer is skipped, so such
                    // nodes are never saved.
                    if (p.Data.Extra == SummarizerEntry.OverrideChildrenCategory)
                    {
                        stackData.ChildrenCategoryIndex = stackData.CategoryIndex = p.Data.ChildrenCategoryIndex;
                        stackData.Extra = SummarizerEntry.OverrideChildrenCategory;
                        return;
                    }
                    parentCat = p.Data.ChildrenCategoryIndex;
                }

                // A save with lines also pushes an item-line record, which SaveItem pops when this
                // node exits.
                SetCategory(node, ref stackData, parentCat);
                if (stackData.SavedIndex > SaveWithLinesMask)
                    SetupItemLines();
            }
        }
    }

    /// <summary>
    /// Pushes a record for the node just entered. The lineData snapshot lets UpdateCompoundLines
    /// subtract characters the line already had before the node began. Capacity starts at 2 and
    /// doubles, and a popped slot's totalsByCategory array is reused and overwritten.
    /// </summary>
    private void SetupItemLines()
    {
        int index;
        if (itemLines is null)
        {
            itemLines = new (Summary.LineTotals, uint first, uint[] totalsByCategory)[2];
            itemLinesCount = 1;
            index = 0;
        }
        else
        {
            if (itemLines.Length == itemLinesCount)
                Array.Resize(ref itemLines, itemLinesCount * 2);
            index = itemLinesCount++;
        }
        ref var newItem = ref itemLines[index];
        newItem.firstLine = 0;
        if (newItem.totalsByCategory is null)
            newItem.totalsByCategory = (uint[])lineData.Clone();
        else
            Array.Copy(lineData, newItem.totalsByCategory, lineData.Length);
    }

    /// <summary>
    /// Runs after all children have exited, so the entry's InnerSize, InnerCount and
    /// InnerCategories already hold subtree totals.
    /// </summary>
    void INavigatorDelegate1<SummarizerEntry>.ExitCompound(ref Navigator<SummarizerEntry> navigator, ref Navigator<SummarizerEntry>.Entry entry)
    {
        ref var stackData = ref entry.Data;
        uint selfSize = stackData.SelfSize;
        var node = Unsafe.As<Compound>(entry.node);
        ref var classData = ref GetClassData(node);

        // A node inside an open node of the same type adds only its self size to the class and
        // subtracts it from the inner totals, because the enclosing node adds the whole subtree
        // later. Example: an A of self 10 holding an A of self 5 gives self 5/1 and inner -5/-1,
        // then self 15/2 with inner 5/1 added, so GetTotals reports 15 over 2 nodes, not 20 over
        // 3.
        if (EndNode(node))
            classData.UpdateNestedNode(selfSize);
        else
            classData.UpdateTopNode(selfSize, stackData.InnerSize, stackData.InnerCount, ref stackData.InnerCategories, stackData.InnerCategoriesState);

        // An error node counts in the error slot and also in any other category the categorizer
        // picked.
        if (stackData.Extra == SummarizerEntry.ProcessErrorNode)
        {
            classData.UpdateSelfCategories(errorCategoryIndex, selfSize);
            categoryTotals.UpdateCategory(errorCategoryIndex, selfSize);
            if (stackData.CategoryIndex != errorCategoryIndex)
                UpdateCategories(stackData.CategoryIndex, ref classData, selfSize);
        }
        else
            UpdateCategories(stackData.CategoryIndex, ref classData, selfSize);

        ref var owner = ref navigator.GetOwner(ref entry, out bool hasParent);
        // If top node and does not have parent -> not in foreach
        if (hasParent) // Nested
        {
            ref var data = ref owner.Data;
            // The parent's inner totals take in this node plus its subtree: size self + inner,
            // count inner + 1.
            data.InnerSize += selfSize + stackData.InnerSize;
            data.InnerCount += stackData.InnerCount + 1;

            // When this node is not saved and the parent has no category array yet, the array is
            // handed over and detached from the entry; otherwise the child's totals are added into
            // the parent's array, leaving a saved item's own array unchanged.
            if (stackData.SavedIndex == 0 && data.InnerCategories.IsNull && !stackData.InnerCategories.IsNull)
            {
                data.InnerCategories = stackData.InnerCategories;
                data.InnerCategoriesState = stackData.InnerCategoriesState;
                stackData.InnerCategories.Reset();
            }
            else if (!stackData.InnerCategories.IsNull)
                data.InnerCategories.Save(ref stackData.InnerCategories,
                    stackData.InnerCategoriesState, ref data.InnerCategoriesState, categoryCount);

            if (stackData.Extra == SummarizerEntry.ProcessErrorNode)
            {
                // Only the node's own self size goes in here; its subtree reached the parent
                // through the merged InnerCategories above.
                UpdateParentCategories(ref data, errorCategoryIndex, stackData);
                if (stackData.CategoryIndex != errorCategoryIndex)
                    UpdateParentCategories(ref data, stackData.CategoryIndex, stackData);
            }
            else
                UpdateParentCategories(ref data, stackData.CategoryIndex, stackData);
        }
        else
        {
            // Only the root reaches this branch, so these values become Summary Size and
            // NodeCount.
            globalSize = stackData.InnerSize + selfSize;
            globalCount = stackData.InnerCount + 1;
        }

        // Saving comes after the parent merge because SaveItem detaches InnerCategories from the
        // entry.
        if (stackData.SavedIndex != 0)
            SaveItem(node, ref stackData);
    }

    /// <summary>
    /// Reads only nodeData.SelfSize. A multi-definition category adds the full self size to every
    /// member category instead of splitting it.
    /// </summary>
    private void UpdateParentCategories(ref SummarizerEntry parentData, byte categoryIndex, SummarizerEntry nodeData)
    {
        ref var cats = ref parentData.InnerCategories;
        if (categoryIndex < categoryCount)
            cats.UpdateCategory(categoryCount, categoryIndex, ref parentData.InnerCategoriesState, nodeData.SelfSize);
        else
        {
            unsafe
            {
                fixed (byte* first = &categoryDefinition.Values[0])
                {
                    // Multi-definition category k = categoryIndex - categoryCount has a two-byte
                    // header at Values[2k]: the offset of its member list within Values, then its
                    // member count. Example: header bytes 8 and 2 make Values[8] and Values[9] the
                    // members.
                    var lenAndPost = first + ((categoryIndex - categoryCount) << 1);
                    var category = first + lenAndPost[0];
                    var length = lenAndPost[1];
                    do
                    {
                        // Update
                        cats.UpdateCategory(categoryCount, category[0], ref parentData.InnerCategoriesState, nodeData.SelfSize);
                        category++;
                    }
                    while (--length != 0);
                }
            }
        }
    }

    /// <summary>
    /// Adds the self size to the class's self categories and to the global totals, expanding
    /// multi-definition categories the same way as UpdateParentCategories.
    /// </summary>
    private void UpdateCategories(byte categoryIndex, ref Summary.CompoundClass classData, uint selfSize)
    {
        if (categoryIndex < categoryCount)
        {
            classData.UpdateSelfCategories(categoryIndex, selfSize);
            categoryTotals.UpdateCategory(categoryIndex, selfSize);
        }
        else
        {
            unsafe
            {
                fixed (byte* first = &categoryDefinition.Values[0])
                {
                    var lenAndPost = first + ((categoryIndex - categoryCount) << 1);
                    var category = first + lenAndPost[0];
                    var length = lenAndPost[1];
                    do
                    {
                        // Update
                        classData.UpdateSelfCategories(category[0], selfSize);
                        categoryTotals.UpdateCategory(category[0], selfSize);
                        category++;
                    }
                    while (--length != 0);
                }
            }
        }
    }

    /// <summary>
    /// An item is created on exit but written at its SavedIndex minus one, the order in which slots
    /// were taken on entry. So a saved parent lands below its saved children even though it is
    /// saved after them.
    /// </summary>
    private void SaveItem(ICompound node, ref SummarizerEntry nodeData)
    {
        int index;
        Summary.Item item;
        uint sl = nodeData.SavedIndex;
        if (sl > SaveWithLinesMask)
        {
            // Records are pushed on entry and popped on exit, so LIFO order matches nesting. The
            // popped record is then closed with the node's last, partial line.
            ref var data = ref itemLines[--itemLinesCount];
            UpdateCompoundLines(ref data, true, -1);
            index = (int)(sl & ~SaveWithLinesMask) - 1;
            item = new Summary.Item(categoryCount, node, in nodeData, in data.totals);
            // A fresh LineTotals gives the next item using this slot new line arrays, while the
            // Item keeps the old ones.
            data.totals = new();
        }
        else
        {
            index = (int)sl - 1;
            item = new Summary.Item(categoryCount, node, in nodeData);
        }

        // Example: with 5 slots taken at the first save, (int)log2(5) is 2 and the capacity is 1
        // << 3 = 8.
        if (items is null)
            // Initial capacity in items -> 2^(log2(n)+1)
            items = ImmutableArray.CreateBuilder<Summary.Item>(1 << ((int)Math.Log(savedItemsCounter, 2) + 1));

        // Items with higher slots can exit first, so Count is extended and the gaps are filled as
        // their items exit.
        if (index >= items.Count)
            items.Count = index + 1;
        items[index] = item;

        // The Item now shares this array, and detaching it keeps later use of the entry from
        // changing the item's totals.
        nodeData.InnerCategories.Reset();
    }

    /// <summary>
    /// Adds one line to an item's totals. With a known first line and a resolved category, it
    /// counts the current line as it stands. Otherwise it writes the item's share of the line into
    /// totalsByCategory: lineData minus the entry snapshot if the item never reached a new line,
    /// else the whole current line. categoryIndex then ends as -1 if every share is zero (nothing
    /// recorded), as the one nonzero category, or as -2 if several are nonzero, which
    /// CategorizeLine settles.
    /// </summary>
    private void UpdateCompoundLines(ref (Summary.LineTotals totals, uint firstLine, uint[] totalsByCategory) il, bool updateTotalLines, short categoryIndex)
    {
        if (il.firstLine != 0 && categoryIndex >= 0)
            UpdateLineTotals(ref il.totals, categoryIndex, lineData);
        else
        {
            for (int i = 0; i < categoryCount; i++)
            {
                ref uint refByCategoryIndex = ref il.totalsByCategory[i];
                if ((refByCategoryIndex = il.firstLine == 0 ? lineData[i] - refByCategoryIndex : lineData[i]) is not 0)
                    // There is a value in that category (index)
                    categoryIndex = categoryIndex == -1 ? (short)i : (short)-2;
            }
            if (categoryIndex != -1)
            {
                if (categoryIndex == -2) // Multiple categories
                    categoryIndex = CategorizeLine(il.totalsByCategory);
                UpdateLineTotals(ref il.totals, categoryIndex, il.totalsByCategory);

                if (updateTotalLines)
                    il.totals.TotalLines =
                        il.firstLine != 0 ? il.totals.TotalLines - il.firstLine + 1 : (il.totals.LineCount = 1);
            }
        }
    }

    /// <summary>
    /// The categorizer starts from the parent's category converted back to its own numbering,
    /// undoing the two-slot shift of multi-definition indices. ChildrenCategoryIndex starts at
    /// byte.MaxValue, meaning not set. Results are shifted the other way, and a set children
    /// category may also turn on the override flag.
    /// </summary>
    private void SetCategory(Compound node, ref SummarizerEntry nodeData, byte parentCategory)
    {
        CompoundCategory cp = default;
        cp.CategoryIndex = parentCategory >= categoryCount && parentCategory != byte.MaxValue ? (byte)(parentCategory - Summary.PredefinedCategoryCount) : parentCategory;
        cp.ChildrenCategoryIndex = byte.MaxValue;
        categorizer.Categorize(node, ref cp);

        // Check range
        if (cp.CategoryIndex > categoryDefinition.SingleDefinitionCount)
        {
            // Example with 3 single and 2 multi categories: 4 becomes 6, 5 becomes 7, and 6
            // throws.
            if (cp.CategoryIndex - categoryDefinition.SingleDefinitionCount > categoryDefinition.MultiDefinitionCount)
                throw new IndexOutOfRangeException($"{nameof(cp.CategoryIndex)} ({cp.CategoryIndex}) is out of range.");
            cp.CategoryIndex += Summary.PredefinedCategoryCount;
        }
        nodeData.CategoryIndex = cp.CategoryIndex;

        if (cp.ChildrenCategoryIndex != byte.MaxValue)
        {
            if (cp.ChildrenCategoryIndex > categoryDefinition.SingleDefinitionCount)
            {
                if (cp.ChildrenCategoryIndex - categoryDefinition.SingleDefinitionCount > categoryDefinition.MultiDefinitionCount)
                    throw new IndexOutOfRangeException($"{nameof(cp.ChildrenCategoryIndex)} ({cp.ChildrenCategoryIndex}) is out of range.");
                cp.ChildrenCategoryIndex += Summary.PredefinedCategoryCount;
            }
            nodeData.ChildrenCategoryIndex = cp.ChildrenCategoryIndex;
            if (cp.OverrideChildrenCategory)
                nodeData.Extra = SummarizerEntry.OverrideChildrenCategory;
        }

        // Save
        nodeData.SavedIndex =
            cp.Options == CompoundCategoryOptions.Empty ? 0 : (uint)(
            ((uint)savedItemsCounter++ + 1) | // +1 to avoid 0 == saved at index 0
            (cp.Options == CompoundCategoryOptions.SaveWithLines ? SaveWithLinesMask : 0));
    }

    /// <summary>
    /// Both tables grow to fit the language id, and a language with no classes yet gets its type
    /// map initialized first.
    /// </summary>
    private ref Summary.CompoundClass GetClassData(ICompound node)
    {
        // Get Language
        var ls = node.Services;
        int langID = ls.Id;
        if (langData is null || langID >= langData.Length)
            Array.Resize(ref langData, langID + 1);
        ref var langInfo = ref langData[langID];
        if (langInfo.length is 0)
            langInfo.Init((int)ls.CompoundCount);
        return ref langInfo.GetClassData(node.TypeId, categoryCount);
    }

    /// <summary>
    /// The per-language counter array is allocated on first use with one slot per compound type of
    /// that language.
    /// </summary>
    private void StartNode(ICompound node)
    {
        var ls = node.Services;
        int langID = ls.Id;
        if (nestingControl is null || langID + 1 >= nestingControl.Length)
            Array.Resize(ref nestingControl, langID + 1);
        ref var lang = ref nestingControl[langID];

        if (lang is null)
            lang = new ushort[ls.CompoundCount];
        lang[node.TypeId]++;
    }


    /// <summary>
    /// Set line information for a given fragment
    /// </summary>
    /// <param name="line">Lexical line value between 1 and max.</param>
    /// <param name="charCount">Count of non-eol characters</param>
    /// <param name="categoryIndex">Line category index</param>
    internal void SaveLineInfo(int line, uint charCount, short categoryIndex)
    {
        // A new line is first closed through FinishLine, then its counts are cleared. The very
        // first fragment has no line to close and only starts open item records. A fragment on the
        // same line starts any records opened since the last fragment.
        if (currentLineNumber != line)
        {
            if (currentLineNumber == 0) // First node
                InitItemStart((uint)line);
            else
            {
                FinishLine((uint)line);
                Array.Clear(lineData);
            }
            currentLineNumber = (uint)line;
            latestCategoryIndex = short.MaxValue;
        }
        else
            InitItemStart((uint)line);

        // Example: 5 characters become 1280 when splits can occur.
        if (categoryDefinition.MultiDefinitionCount > 0)
            charCount <<= SplittedCountShift;

        if (categoryIndex < categoryCount)
        {
            // Update
            lineData[categoryIndex] += charCount;
            // The value stays a single category while every fragment on the line shares it; a
            // different category makes it -1.
            if (latestCategoryIndex == short.MaxValue)
                latestCategoryIndex = categoryIndex;
            else if (categoryIndex != latestCategoryIndex)
                latestCategoryIndex = -1;
        }
        else
        {
            // A split always leaves the line ambiguous, so CategorizeLine decides it in
            // FinishLine.
            latestCategoryIndex = -1;
            unsafe
            {
                fixed (byte* first = &categoryDefinition.Values[0])
                {
                    var lenAndPost = first + ((categoryIndex - categoryCount) << 1);
                    var category = first + lenAndPost[0];
                    uint length = lenAndPost[1];
                    // Each member gets the quotient plus one: 1280 over 3 members gives (1280 + 3
                    // - 2) / 3 = 427, and 1280 over 2 gives 641.
                    charCount = (charCount + length - charCount % length) / length;
                    do
                    {
                        // Update
                        lineData[category[0]] += charCount;
                        category++;
                    }
                    while (--length != 0);
                }
            }
        }
    }

    /// <summary>
    /// Gives the line to every open record without a first line, walking from the innermost. It
    /// stops at the first started record, since every record below it was pushed earlier and
    /// started by an earlier call or by FinishLine.
    /// </summary>
    private void InitItemStart(uint line)
    {
        for (int i = itemLinesCount - 1; i >= 0; i--)
        {
            ref var il = ref itemLines[i];
            if (il.firstLine == 0) il.firstLine = line;
            else return;
        }
    }

    /// <summary>
    /// Closes the current line. It resolves a mixed line to one category, counts the line globally
    /// and in each started item, and makes records opened after the last fragment start at newLine.
    /// </summary>
    private void FinishLine(uint newLine)
    {
        // Reduce all ambiguous lines to one
        if (latestCategoryIndex == -1)
            latestCategoryIndex = CategorizeLine(lineData);

        // Update totals
        UpdateLineTotals(ref lineTotals, latestCategoryIndex, lineData);

        for (int i = 0; i < itemLinesCount; i++)
        {
            ref var il = ref itemLines[i];
            if (il.firstLine == 0)
                il.firstLine = newLine;
            else
                UpdateCompoundLines(ref il, false, latestCategoryIndex);
        }
    }

    /// <summary>
    /// Asks the categorizer to pick one category for a mixed line. With Summarize, the counts of
    /// the other single categories are added into the chosen slot of the given array, which is
    /// lineData or an item's totalsByCategory.
    /// </summary>
    private short CategorizeLine(uint[] lineData)
    {
        var li = new AmbiguousLineInfo();
        li.Init(lineData);
        categorizer.Categorize(li, out LineCategory lc);

        if (lc.CategoryIndex > categoryCount)
            throw new InvalidOperationException($"{nameof(lc.CategoryIndex)} ({lc.CategoryIndex}) is out of range.");

        var cat = lc.CategoryIndex;
        // A negative answer counts from the end: with 5 slots, -1 is the comment slot 4 and -2 the
        // error slot 3.
        if (cat < 0)
            cat += (short)categoryCount;

        // Summarize the rest, preserving the information but in the cat category
        if (lc.Summarize)
            for (int i = 0; i < categoryDefinition.SingleDefinitionCount; i++)
                if (i != cat)
                    lineData[cat] += lineData[i];
        return cat;
    }

    /// <summary>
    /// Counts one non-blank line in the category, with that slot's characters shifted back out of
    /// fixed point. TotalLines is set to the current line number, so it is the last line reached,
    /// not a count.
    /// </summary>
    private void UpdateLineTotals(ref Summary.LineTotals lineTotals, short categoryIndex, uint[] lineData)
    {
        ref var count = ref lineTotals.Get((byte)categoryIndex, categoryCount);
        count.count++;
        count.size += lineData[categoryIndex] >> (categoryDefinition.MultiDefinitionCount > 0 ? SplittedCountShift : 0);
        lineTotals.LineCount++;
        lineTotals.TotalLines = currentLineNumber;
    }

    /// <summary>
    /// Decrements the open count for the node's type; true means another node of the same type
    /// still encloses this one.
    /// </summary>
    private bool EndNode(ICompound node)
    {
        ref ushort c = ref nestingControl[node.Services.Id][node.TypeId];
        ushort val = (ushort)(c - 1);
        c = val;
        return val > 0;
    }

    /// <summary>
    /// The text length always adds to the owner's self size, but only atoms with a location feed
    /// line statistics, under the owner's category.
    /// </summary>
    void INavigatorDelegate2<SummarizerEntry>.OnAtom(ref Navigator<SummarizerEntry> navigator, Atom atom, int stackIndex)
    {
        var text = atom.Text;
        uint charCount = (uint)text.Length;

        ref var owner = ref navigator.GetOwner(stackIndex, out bool hasParent);
        owner.Data.SelfSize += charCount; // Add size to node

        if (atom.GetLocation(locator, out FullLocation loc))
        {
            if (loc.Line == loc.Line2)
                // All Atom info in a single line
                SaveLineInfo(loc.Line, charCount, owner.Data.CategoryIndex);
            else
            {
                // For text spanning lines, each piece up to and including an end-of-line sequence
                // is recorded on its own line.
                var lf = services.EolFinder;
                int start = 0, eolIndex, line = loc.Line, count = (int)charCount;
                int eolLength = 0;
                while ((eolIndex = lf.Search(text, start, count, out eolLength)) is >= 0)
                {
                    // The old start is read before the new one is assigned, so the result is the
                    // piece length. Example: text "ab\ncd" with an EOL at 2 of length 1 sets start
                    // to 3 and charCount to 3.
                    charCount = (uint)(- start + (start = eolIndex + eolLength));
                    SaveLineInfo(line, charCount, owner.Data.CategoryIndex);
                    line++;
                    count -= (int)charCount;
                }
            }
        }
    }

    /// <summary>
    /// Only non-compound comments are handled here, since compound comments are categorized in
    /// EnterCompound. The returned size counts as one inner node of the owner in the comment
    /// category and in the global totals, but not in any CompoundClass.
    /// </summary>
    void INavigatorDelegate3<SummarizerEntry>.OnComment(ref Navigator<SummarizerEntry> navigator, IComment comment, int stackIndex)
    {
        if (comment is Comment cmt && (comment.Kind & AstKind.Compound) == 0)
        {
            ref var current = ref navigator.GetOwner(stackIndex, out _);
            var size = cmt.SaveLineInfo(ref this, Unsafe.As<Compound>(current.node).Services, locator);
            // A zero size leaves every total unchanged.
            if (size != 0)
            {
                ref var data = ref current.Data;
                ref var cats = ref data.InnerCategories;
                cats.UpdateCategory(categoryCount, CommentCategoryIndex, ref data.InnerCategoriesState, size);
                data.InnerSize += size;
                data.InnerCount++;

                categoryTotals.UpdateCategory(CommentCategoryIndex, size);
            }
        }
    }
}


/// <summary>
/// Result of one summarization. Its public category indices use the categorizer's numbering, where
/// negative values select the predefined slots.
/// </summary>
public class Summary
{
    /// <summary>
    /// Negative indices count back from the end of the internal category range: with 5 slots, -2 is
    /// 3 and -1 is 4.
    /// </summary>
    public static readonly sbyte ErrorCategoryIndex = -2;
    public static readonly sbyte CommentCategoryIndex = -1;
    internal const byte PredefinedCategoryCount = 2;

    private readonly Language[] data;
    private Categories categoryTotals;
    private LineTotals lineTotals;
    private readonly ImmutableArray<Item> items;
    private readonly uint size, count;
    private readonly byte categoryCount;

    /// <summary>
    /// Pack trims each language's class array to its used length and stores the language's position
    /// as its id.
    /// </summary>
    internal Summary(uint size, uint count, Language[] data,
        in Categories categoryTotals, in LineTotals lineTotals,
        ImmutableArray<Item> items,
        byte categoryCount)
    {
        this.size = size;
        this.count = count;
        for (int i = 0, end = data.Length; i < end; i++)
            data[i].Pack(i);
        this.data = data;

        this.categoryTotals = categoryTotals;
        this.lineTotals = lineTotals;

        this.categoryCount = categoryCount;
        this.items = items;
    }

    #region Public interface

    /// <summary>
    /// Summary total size.
    /// </summary>
    public uint Size => size;
    /// <summary>
    /// Exact Summary count of objects.
    /// </summary>
    public uint NodeCount => count;
    /// <summary>
    /// Number of categories to which nodes are assinged.
    /// </summary>
    public short CategoryCount => (short)(categoryCount - PredefinedCategoryCount);
    /// <summary>
    /// Special marked items collected during summary process.
    /// </summary>
    public ImmutableArray<Item> Items => items;
    /// <summary>
    /// Count of total lines estimated. 
    /// This is the actual count for well indented and 
    /// formated programs.
    /// </summary>
    public uint TotalLines => lineTotals.TotalLines;
    /// <summary>
    /// Count of non-blank lines.
    /// </summary>
    public uint NonBlankLines => lineTotals.LineCount;

    public LineInfo GetLineInfo(short categoryIndex)
    {
        // Negative indices map to the predefined slots, and non-negative ones pass through
        // unchanged.
        lineTotals.Get((byte)(categoryIndex < 0 ? categoryCount + categoryIndex : categoryIndex), out var li);
        return li;
    }
    public Category GetCategory(short categoryIndex) =>
        categoryTotals.GetCategory((short)(categoryIndex < 0 ? categoryCount + categoryIndex : categoryIndex));
    /// <summary>
    /// Skips languages that never received a class, whose array is still null.
    /// </summary>
    public Enumerator<Language> GetEnumerator() =>
        new Enumerator<Language>(data, static (ref Language ld) => ld.data is not null);
    #endregion

    /// <summary>
    /// Takes the element by ref so struct elements can be checked without a copy.
    /// </summary>
    public delegate bool Filter<T>(ref T value);

    /// <summary>
    /// Maps the compound type ids of one language to a compact CompoundClass array, so only types
    /// that occur take a slot.
    /// </summary>
    public struct Language
    {
        internal CompoundClass[] data;
        internal ushort[] indexMap;
        internal int length;
        internal ushort id;

        public bool IsNull => data is null;
        public int Id => id;
        public int NodeCount => length;
        public Enumerator<CompoundClass> GetEnumerator() => new(data, null);

        /// <summary>
        /// Filling indexMap with 0xFF bytes makes every entry ushort.MaxValue, the mark of an
        /// unassigned type. Initial class capacity is size / 16, or size when that is 0: 100 types
        /// give 6 slots and 10 types give 10.
        /// </summary>
        internal void Init(int size)
        {
            Span<ushort> _indexMap = indexMap = new ushort[size];
            unsafe
            {
                fixed (void* origin = &_indexMap[0])
                    Unsafe.InitBlock(origin, 0xFF, (uint)(size * sizeof(ushort) /*size in bytes*/));
            }
            int llength = size >> 4;
            if (llength is 0)
                llength = size;
            data = new CompoundClass[llength];
        }

        /// <summary>
        /// A type met for the first time gets the next free class.
        /// </summary>
        internal ref CompoundClass GetClassData(int typeId, byte categoryCount)
        {
            // Slots are handed out in first-seen order, and the array doubles when full.
            ref var index = ref indexMap[typeId];
            if (index == ushort.MaxValue)
            {
                if (length == data.Length)
                    Array.Resize(ref data, length * 2);
                data[index = (ushort)length++].Init((ushort)typeId, categoryCount);
            }
            return ref data[index];
        }

        /// <summary>
        /// Called once by the Summary constructor; afterwards data.Length equals the number of
        /// classes used.
        /// </summary>
        internal void Pack(int langId)
        {
            if (data is not null)
                Array.Resize(ref data, length);
            id = (ushort)langId;
        }
    }

    /// <summary>
    /// Per-type totals: self figures count every node of the type, and inner figures count only the
    /// descendants of outermost occurrences, as ExitCompound arranges.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    public struct CompoundClass
    {
        private Categories selfCategories;
        private Categories innerCategories;
        private Category selfSize;       // Type summary
        private Category innerSize;      // Including self
        private ushort typeId;
        private byte selfCategoriesState, innerCategoriesState;
        private byte categoryCount;

        internal void Init(ushort typeId, byte categoryCount)
        {
            this.typeId = typeId;
            this.categoryCount = categoryCount;
        }

        internal void UpdateSelfCategories(byte selfCategory, uint selfSize) =>
            selfCategories.UpdateCategory(categoryCount, selfCategory, ref selfCategoriesState, selfSize);

        internal void UpdateNestedNode(uint selfSize)
        {
            this.selfSize.size += selfSize;
            this.selfSize.count++;

            innerSize.size -= selfSize;
            innerSize.count--;
        }

        /// <summary>
        /// Inner totals and categories are added only for outermost occurrences, since their
        /// subtrees already contain any nested ones.
        /// </summary>
        internal void UpdateTopNode(uint selfSize, uint innerSize, uint innerCount, ref Categories moreCategories, byte moreCategoriesState)
        {
            this.selfSize.size += selfSize;
            this.selfSize.count++;

            this.innerSize.size += innerSize;
            this.innerSize.count += innerCount;

            if (!moreCategories.IsNull)
                innerCategories.Save(ref moreCategories, moreCategoriesState, ref innerCategoriesState, categoryCount);
        }

        public bool IsNull => typeId == ushort.MaxValue;
        public int TypeId => typeId;
        /// <summary>
        /// Totals include the type's own nodes: self size 15 and inner size 5 give totalSize 20.
        /// </summary>
        public void GetTotals(out uint selfSize, out uint selfCount, out uint totalSize, out uint totalCount)
        {
            selfSize = this.selfSize.size;
            selfCount = this.selfSize.count;
            totalSize = selfSize + innerSize.size;
            totalCount = selfCount + innerSize.count;
        }
        /// <summary>
        /// Negative indices select the predefined slots, as in Summary.GetCategory.
        /// </summary>
        public Category GetSelfCategory(short categoryIndex) =>
            selfCategories.GetCategory(categoryIndex < 0 ? (short)(categoryIndex + categoryCount) : categoryIndex, selfCategoriesState);
        public Category GetInnerCategory(short categoryIndex) =>
            innerCategories.GetCategory(categoryIndex < 0 ? (short)(categoryIndex + categoryCount) : categoryIndex, innerCategoriesState);
    }

    /// <summary>
    /// Category array whose layout depends on a state byte held by the owner. PackedArray's
    /// GetIndex, PrepareSet and GetItem read the two together, so the same state must always go
    /// with the array.
    /// </summary>
    internal struct Categories
    {
        private Category[] values; // size & count per category

        internal bool IsNull => values is null;
        internal ref Category GetCategory(short categoryIndex)
        {
            return ref values[categoryIndex];
        }

        internal void Init(short categoryCount) => values = new Category[categoryCount];
        internal Category GetCategory(short categoryIndex, byte thisState)
        {
            GetItem(values, categoryIndex, thisState, out var result);
            return result;
        }
        internal void UpdateCategory(short categoryCount, byte newCategory, ref byte thisState, uint size) =>
            UpdateCategory(GetIndex(ref values, categoryCount, newCategory, ref thisState), size);
        internal void Reset() => values = null!;
        /// <summary>
        /// When PrepareSet returns a position, only source.values[0] is added there, so the source
        /// then holds a single entry. A negative result adds the source element by element.
        /// </summary>
        internal void Save(ref Categories source, byte sourceState, ref byte thisState, short categoryCount)
        {
            int index = PrepareSet(ref values, sourceState, ref thisState, categoryCount);
            if (index < 0)
            {
                var sTotals = source.values;
                index = sTotals.Length;
                while (index-- > 0)
                {
                    ref var dest = ref values[index];
                    ref var src = ref sTotals[index];
                    dest.count += src.count;
                    dest.size += src.size;
                }
            }
            else
            {
                ref var dest = ref values[index];
                ref var src = ref source.values[0];
                dest.size += src.size;
                dest.count += src.count;
            }
        }

        /// <summary>
        /// Adds the size and counts one occurrence in an existing slot.
        /// </summary>
        internal void UpdateCategory(int category, uint size)
        {
            ref var c = ref values[category];
            c.size += size;
            c.count++;
        }

        internal void Clear()
        {
            if (values is not null)
                Array.Clear(values);
        }
        public Enumerator<Category> GetEnumerator() => new(values, null);
    }

    public struct Category : ICountable
    {
        internal uint size, count;

        public uint Size => size;
        public uint Count => count;
    }

    /// <summary>
    /// Snapshot of a saved node taken at its exit: its own and subtree sizes, its inner category
    /// totals and, for SaveWithLines, its line totals.
    /// </summary>
    public class Item
    {
        public readonly ICompound Node;
        public readonly uint SelfSize, TotalSize, InnerCount;
        public readonly short CategoryIndex;

        private Categories innerCategories;
        private readonly byte innerCategoriesState;

        private LineTotals lineTotals;

        private byte categoryCount;

        internal Item(byte categoryCount, ICompound node, in SummarizerEntry entry)
        {
            this.categoryCount = categoryCount;
            Node = node;
            innerCategories = entry.InnerCategories;
            SelfSize = entry.SelfSize;
            TotalSize = entry.SelfSize + entry.InnerSize;
            InnerCount = entry.InnerCount;
            // Predefined slots become negative: with 5 slots, 3 becomes -2 and 4 becomes -1;
            // single and multi-definition indices stay as they are.
            if ((CategoryIndex = entry.CategoryIndex) >= categoryCount - PredefinedCategoryCount && CategoryIndex < categoryCount)
                CategoryIndex -= categoryCount;
            innerCategoriesState = entry.InnerCategoriesState;
        }

        /// <summary>
        /// Items saved without lines keep a default LineTotals, so their TotalLines and
        /// NonBlankLines read 0.
        /// </summary>
        internal Item(byte categoryCount, ICompound node, in SummarizerEntry entry, in LineTotals lineTotals)
            : this(categoryCount, node, in entry) => this.lineTotals = lineTotals;

        public Category GetInnerCategory(short categoryIndex) =>
            innerCategories.GetCategory(categoryIndex < 0 ? (short)(categoryIndex + categoryCount) : categoryIndex, innerCategoriesState);

        public uint TotalLines => lineTotals.TotalLines;
        public uint NonBlankLines => lineTotals.LineCount;
        public LineInfo GetLineInfo(short categoryIndex)
        {
            lineTotals.Get((byte)(categoryIndex < 0 ? categoryCount + categoryIndex : categoryIndex), out var li);
            return li;
        }
    }

    public struct LineInfo : ICountable
    {
        internal uint size;
        internal uint count;

        public uint Size => size;
        public uint Count => count;
    }

    /// <summary>
    /// Per-category line counts and sizes, plus the number of non-blank lines and the last line
    /// number reached.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    internal struct LineTotals
    {
        private LineInfo[] linesByCategory;

        internal uint LineCount, TotalLines;
        private byte thisState;

        /// <summary>
        /// The ref overload hands the array and state by ref to GetIndex and serves updates; the
        /// out overload only reads through GetItem.
        /// </summary>
        public ref LineInfo Get(byte categoryIndex, short categoryCount)
        {
            int index = GetIndex(ref linesByCategory, categoryCount,
                categoryIndex, ref thisState);
            return ref linesByCategory[index];
        }

        public void Get(byte categoryIndex, out LineInfo li) =>
                GetItem(linesByCategory, categoryIndex, thisState, out li);
    }

    /// <summary>
    /// Enumerates a summary array with ref access to each element; a null array yields nothing.
    /// </summary>
    public struct Enumerator<T>
    {
        private readonly T[]? array;
        private readonly Filter<T>? filter; // Could be null
        private int index;
        private readonly int count;

        internal Enumerator(T[]? array, Filter<T>? filter)
        {
            this.array = array;
            this.filter = filter;
            index = -1;
            count = array is not null ? array.Length : 0;
        }

        /// <summary>
        /// MoveNext compares index with count directly, so count acts as an exclusive end index:
        /// start 2 and count 5 visit 2, 3 and 4.
        /// </summary>
        internal Enumerator(T[]? array, int start, int count, Filter<T>? filter)
        {
            this.array = array;
            this.filter = filter;
            index = start - 1;
            this.count = array is not null ? count : 0;
        }

        public readonly ref T Current => ref array![index];

        /// <summary>
        /// Skips elements the filter rejects; a null filter accepts them all.
        /// </summary>
        public bool MoveNext()
        {
            while (++index < count)
                if (filter is null || filter(ref array![index]))
                    return true;
            return false;
        }
    }
}
