/*
 * Base class for configuration settings that are read from and written to XML as attributes. Each
 * setting carries a name, description, group, enabled flag and a string Value; only Value and
 * IsEnabled raise change notifications. ExportValue copies Value into an XML element or attribute,
 * and the IDataErrorInfo members report no errors unless a derived kind overrides them.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using Zenletia.XMapStudio.Infrastructure.Events;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using System.ComponentModel;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    /// <summary>
    /// These XmlInclude attributes let XmlSerializer read and write the four derived kinds wherever
    /// a ConfigProperty is declared; a new derived kind needs its own attribute here.
    /// </summary>
    [XmlInclude(typeof(PathConfigProperty))]
    [XmlInclude(typeof(LabelConfigProperty))]
    [XmlInclude(typeof(RadioButtonConfigProperty))]
    [XmlInclude(typeof(CheckBoxConfigProperty))]
    public abstract class ConfigProperty : NotificationObject, IDataErrorInfo
    {
        private IEventAggregator _eventAggregator;
        private string _name;
        private string _description;
        private string _value;
        /// <summary>
        /// Starts empty rather than null, and ConfigPropertyGroup shows the empty group under its
        /// default group name.
        /// </summary>
        private string _group = String.Empty;
        private bool _enabled;

        /// <summary>
        /// Leaves the event aggregator null; derived kinds chain to the other constructor instead.
        /// </summary>
        public ConfigProperty()
        { }

        public ConfigProperty(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Name, Description and Group setters raise no change notification, so a bound view does
        /// not see later changes to them.
        /// </summary>
        [XmlAttribute]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        [XmlAttribute]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        [XmlAttribute]
        public bool IsEnabled
        {
            get
            {
                return _enabled;
            }

            set
            {
                _enabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        [XmlAttribute]
        public virtual string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                RaisePropertyChanged("Value");
            }
        }


        [XmlAttribute]
        public string Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
            }
        }

        /// <summary>
        /// The regex finds a percent sign followed by two digits and one whitespace character and
        /// escapes only the percent as %25. For example, "a%12 b" becomes "a%2512 b", while "50%"
        /// and "%12x" stay unchanged. A null Value makes Replace throw.
        /// </summary>
        public virtual void ExportValue(XElement element)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"%(\d\d\s)");
            string percentEscapeCharacterReplacement = "%25$1";
            element.SetValue(regex.Replace(Value, percentEscapeCharacterReplacement));
        }

        /// <summary>
        /// Unlike the element overload, this copies Value without the percent escaping.
        /// </summary>
        public virtual void ExportValue(XAttribute xAttribute)
        {
            xAttribute.SetValue(Value);
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Returning null for every column means no validation errors; PathConfigProperty overrides
        /// this to check Value.
        /// </summary>
        [XmlIgnore]
        public virtual String this[String columnName]
        {
            get
            {
                return (null);
            }
        }

        /// <summary>
        /// Null means the object as a whole has no error.
        /// </summary>
        [XmlIgnore]
        public virtual String Error
        {
            get { return (null); }
        }
        #endregion

    }
}
