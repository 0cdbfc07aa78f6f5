/*
 * Builds the runtime DataItem of caption strings and passes it to the caller's callback
 * synchronously with a null exception; ViewModelLocator registers this class as the IDataService
 * implementation.
 */
using System;

namespace Miberia.MigrationTool.Model
{
    public class DataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Arguments follow DataItem's constructor order, so for example "Start..." lands in
            // ButtonText and "Open Report" in OpenConversionReport.
            var item = new DataItem("Miberia.Net's Silverlight bridge",
                                    "Select a Project",
                                    "Project to be converted must be compiled and contain all references",
                                    "File *",
                                    "Save in *",
                                    "Start...",
                                    "Contact Us",
                                    "Converting your project",
                                    "View Log",
                                    "Open Solution",
                                    "Open Output",
                                    "Open Report",
                                    "Get Support");

            // Call the callback so that the ViewModel can process the result
            callback(item, null);
        }
    }
}
