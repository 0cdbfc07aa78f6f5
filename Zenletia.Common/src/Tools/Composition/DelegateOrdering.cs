namespace Zenletia.Common.Tools.Composition
{
    static class DelegateOrdering
    {
        /// <summary>
        /// Sorts in place, higher Priority first; equal priorities keep their array order.
        /// </summary>
        public static void StableSortByPriorityDescending<TContext>(IOrderableAstDelegate<TContext>[] parts) where TContext : ICompositeAwareContext
        {
            // Insertion Sort  -----------------------------------------------
            // Guarantees to be stable (current delegates are added to the end of the array)
            for (int i = 1; i < parts.Length; i++)
            {
                var keyValue = parts[i];
                var key = keyValue.Priority;
                var j = i - 1;

                // The strict less-than stops at equal priorities, which keeps the sort stable;
                // using less-or-equal would reverse equal items.
                while (j >= 0 && parts[j].Priority < key)
                {
                    parts[j + 1] = parts[j];
                    j -= 1;
                }

                parts[j + 1] = keyValue;
            }
        }
    }
}
