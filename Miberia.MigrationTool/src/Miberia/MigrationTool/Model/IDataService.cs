namespace Miberia.MigrationTool.Model
{
    /// <summary>
    /// Defines a common interface for implementations of a simple data services.
    /// </summary>
    public interface IDataService
    {
        /// <summary>
        /// The callback receives both the item and an exception together.
        /// </summary>
        void GetData(System.Action<DataItem, System.Exception> callback);
    }
}
