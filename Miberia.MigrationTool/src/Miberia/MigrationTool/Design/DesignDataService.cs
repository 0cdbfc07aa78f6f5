/*
 * Supplies a DataItem filled with bracketed placeholder text instead of real captions, in the same
 * argument order DataService uses, and hands it to the callback at once with a null exception, so
 * a view bound to it shows each slot's role.
 */
using System;
using Miberia.MigrationTool.Model;

namespace Miberia.MigrationTool.Design
{
    public class DesignDataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            var item = new DataItem("[mainTitle]",
                                    "[title]",
                                    "[description]",
                                    "[label]",
                                    "[label]",
                                    "[button]",
                                    "[button]",
                                    "[subtitle]",
                                    "[logButton]",
                                    "[Button]",
                                    "[Button]",
                                    "[Report]",
                                    "[get support]");

            callback(item, null);
        }
    }
}
