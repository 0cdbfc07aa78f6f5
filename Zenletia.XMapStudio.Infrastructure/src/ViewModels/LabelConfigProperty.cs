/*
 * Marks a configuration property that is shown as a plain label and adds no behaviour of its own.
 * Its parameterless constructor resolves the event aggregator from the service locator, which
 * gives XmlSerializer a constructor to call.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class LabelConfigProperty : ConfigProperty
    {
        public LabelConfigProperty()
            : this(ServiceLocator.Current.GetInstance<IEventAggregator>())
        { }

        public LabelConfigProperty(IEventAggregator eventAggregator)
            : base(eventAggregator)
        {

        }
    }

}
