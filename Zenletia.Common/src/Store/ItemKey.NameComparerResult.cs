namespace Zenletia.Common.Store
{
    public abstract partial class ItemKey
    {
        private enum NameComparerResult
        {
            Different,
            Equal,
            Canonical,
        }

        /// <summary>
        /// The same name, char for char, is the same item. Names that differ only in case are
        /// Equal, and the store part then decides.
        /// </summary>
        private NameComparerResult CompareNames(string other)
            => abstractItemComparer.Equals(name, other) ? NameComparerResult.Canonical
                : concreteItemComparer.Equals(name, other) ? NameComparerResult.Equal
                : NameComparerResult.Different;
    }
}
