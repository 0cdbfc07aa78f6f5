/*
 * Base view model for windows that asks its view to close through the RequestClose event.
 * CloseCommand is created on first read and calls Close, which raises RequestClose only when a
 * handler is attached. CanClose allows closing unless a subclass overrides it.
 */
using System;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class WindowViewModel : NotificationObject
    {
        private ICommand _closeCommand;

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                    _closeCommand = new DelegateCommand(Close);
                return _closeCommand;
            }
        }

        public event System.Action RequestClose;

        public virtual void Close()
        {
            if (RequestClose != null)
                RequestClose();
        }

        public virtual bool CanClose()
        {
            return true;
        }
    }
}
