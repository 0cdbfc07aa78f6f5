/*
 * Presents a configuration property as a checkbox by mapping the string Value to and from a bool.
 * IsChecked writes back through the Value override, which also raises an IsChecked notification
 * after the base raises one for Value, so bindings to either name refresh.
 */
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class CheckBoxConfigProperty : ConfigProperty 
    {    
        public CheckBoxConfigProperty()
            : this(ServiceLocator.Current.GetInstance<IEventAggregator>())
        { }

        public CheckBoxConfigProperty(IEventAggregator eventAggregator)
            : base(eventAggregator)
        {

        }

        [XmlIgnore]
        public bool IsChecked
        {
            get
            {
                // bool.Parse accepts only "True" or "False" in any letter case; a null or other
                // Value throws here. The setter's ToString output always parses back.
                return bool.Parse(Value);
            }
            set
            {
                Value = value.ToString();
            }
        } 

        [XmlAttribute]
        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                RaisePropertyChanged("IsChecked");
            }
        }
    }
}
