namespace Zenletia.Common.AST;

using System.Runtime.CompilerServices;

/// <summary>
/// Stores one value per category in an array that stays one slot long while a single category is in
/// use. In that packed form, thisState names the category and items[0] holds its value. When a
/// second category with a non-empty value arrives, the array is widened to categoryCount slots
/// indexed by category, and thisState becomes NoCategory. Callers keep the array and its state byte
/// together and pass both by ref, because these methods replace the array and rewrite the state.
/// </summary>
internal static class PackedArray
{
    internal interface ICountable
    {
        uint Count { get; }
    }

    /// <summary>
    /// 255 marks the widened form, so real category numbers must stay below it and below
    /// categoryCount.
    /// </summary>
    internal const byte NoCategory = 255;

    /// <summary>
    /// A null array, or a packed array that holds a different category, yields default; a widened
    /// array is read at the category index.
    /// </summary>
    public static void GetItem<T>(T[] items, int index, byte thisState, out T item)
    {
        if (items != null)
        {
            if (thisState == index) item = items[0];
            else if (thisState == NoCategory) item = items[index];
            else item = default;
        }
        else item = default;
    }

    /// <summary>
    /// Returns the slot to write for newCategory. A null array becomes one slot for that category.
    /// A packed slot whose Count is 0 is taken over rather than widened. Example: categoryCount 4,
    /// packed category 2 with Count 3, asking for 1 widens to four slots, moves the value to slot
    /// 2, sets the state to 255 and returns 1.
    /// </summary>
    public static int GetIndex<T>(ref T[] items, short categoryCount, byte newCategory, ref byte thisState)
        where T : ICountable
    {
        if (items == null)
        {
            items = new T[1];
            thisState = newCategory;
            return 0;
        }
        if (thisState == newCategory) return 0;
        if (thisState == NoCategory) return newCategory;
        if (items[0].Count == 0)
        {
            thisState = newCategory;
            return 0;
        }
        Expand<T>(ref items, ref thisState, categoryCount);
        return newCategory;
    }

    /// <summary>
    /// If the array is already categoryCount long, the packed value is moved from slot 0 to its
    /// category slot and slot 0 is cleared. Otherwise a new array is allocated with the value at
    /// its category slot. The state ends as NoCategory either way.
    /// </summary>
    private static void Expand<T>(ref T[] items, ref byte thisState, short categoryCount)
    {
        if (items.Length == categoryCount)
        {
            if (thisState != 0)
            {
                items[thisState] = items[0];
                items[0] = default;
            }
        }
        else
        {
            var newItems = new T[categoryCount];
            newItems[thisState] = items[0];
            items = newItems;
        }
        thisState = NoCategory;
    }

    /// <summary>
    /// Shapes this array to receive a source whose state is sourceState. A packed source yields one
    /// slot index through GetIndex, or 0 when the states already match or the array was null. A
    /// widened source forces this array to widen too, and the method returns -1 instead of a slot.
    /// </summary>
    public static int PrepareSet<T>(
        ref T[] items, byte sourceState, ref byte thisState, short categoryCount
    )
        where T : ICountable
    {
        if (sourceState != NoCategory)
        {
            int result = 0;
            if (items == null)
            {
                items = new T[1];
                thisState = sourceState;
            }
            else if (thisState != sourceState) result = GetIndex(ref items, categoryCount, sourceState, ref thisState);
            return result;
        }
        if (items == null)
        {
            items = new T[categoryCount];
            thisState = NoCategory;
        }
        else if (thisState != NoCategory) Expand(ref items, ref thisState, categoryCount);
        return -1;
    }
}
