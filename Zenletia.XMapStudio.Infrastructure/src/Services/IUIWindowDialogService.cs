/*
 * Declares showing a titled dialog bound to a data context, returning the nullable dialog result.
 */
using System;
namespace Zenletia.XMapStudio.Infrastructure.Services
{
 public   interface IUIWindowDialogService
    {
        bool? ShowDialog(string title, Object datacontext);

    }
}
