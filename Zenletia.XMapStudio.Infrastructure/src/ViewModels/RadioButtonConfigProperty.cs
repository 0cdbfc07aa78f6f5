/*
 * Models a radio button group as a configuration property whose value comes from its options
 * rather than being stored. Value returns the first checked option's value as a string, or an
 * empty string when none is checked. Its setter discards input, so assigning Value, including
 * during XML deserialisation, has no effect. ExportValue writes the checked option's value to XML
 * and leaves bool and string values unconverted.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class RadioButtonConfigProperty : ConfigProperty
    {      
        private List<KeyAndValue> _list;

        /// <summary>
        /// Only Checked raises a change notification; Key, GroupName and Value are plain
        /// auto-properties.
        /// </summary>
        public class KeyAndValue : NotificationObject
        {
            public String Key { get; set; }
            public string GroupName { get; set; }
            public object Value { get; set; }
            private bool _checked = false;
            public Boolean Checked { get { return _checked; } set { _checked = value; RaisePropertyChanged("Checked"); } }
        }

        public RadioButtonConfigProperty()
            :this(ServiceLocator.Current.GetInstance<IEventAggregator>())
        { }

        public RadioButtonConfigProperty(IEventAggregator eventAggregator):base(eventAggregator)
        {
            _list = new List<KeyAndValue>();
        }

        /// <summary>
        /// Replacing the list raises no notification; Value and ExportValue read whichever list is
        /// current, and a null list makes them throw.
        /// </summary>
        public List<KeyAndValue> Options
        {
            get
            {
                return _list;
            }
            set
            {
                _list = value;
            }
        }

        [XmlAttribute]
        public override string Value
        {
            get
            {
                //The value of the radio button group is determinated by the checked value
                object result = GetCheckedValue();
                // The option value may be any object and is converted with ToString; for example,
                // an int 3 gives "3" and a bool true gives "True".
                if (result != null)
                    return result.ToString();
                else
                    return String.Empty;
            }
            // The setter does not call the base, so the base field stays null and no Value
            // notification is raised here.
            set { }
        }

        /// <summary>
        /// The first checked option wins when several are checked. For options A (unchecked), B
        /// (checked, 2) and C (checked, 5), this returns 2.
        /// </summary>
        private object GetCheckedValue()
        {
            foreach (KeyAndValue item in _list)
            {
                if (item.Checked)
                {
                    return item.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// bool and string values are passed to SetValue directly; other types are converted with
        /// ToString. With no option checked, an empty value is written.
        /// </summary>
        public override void ExportValue(System.Xml.Linq.XElement element)
        {
            object result = GetCheckedValue() ?? String.Empty;
            // LINQ to XML writes a bool through XmlConvert, so true is exported as "true", while
            // the Value property would give "True". The base percent escaping is not applied.
            if (result is bool || result is string)
                element.SetValue(result);
            else
                element.SetValue(result.ToString());          
        }

        /// <summary>
        /// Uses the same rules as the element overload, writing an empty value when no option is
        /// checked.
        /// </summary>
        public override void ExportValue(System.Xml.Linq.XAttribute xAttribute)
        {
            object result = GetCheckedValue() ?? String.Empty;
            if (result is bool || result is string)
                xAttribute.SetValue(result);
            else
                xAttribute.SetValue(result.ToString());       
        }
    }
}
