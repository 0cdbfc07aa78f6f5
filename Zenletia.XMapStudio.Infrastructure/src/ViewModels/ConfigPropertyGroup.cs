/*
 * Builds the view model for one named group of configuration properties. It copies the properties
 * whose Group equals the given name into an observable collection. Selecting a row publishes the
 * selected property as a DataGridRowSelectedEvent through the event aggregator. A group named with
 * the empty string is displayed under a localised default name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Zenletia.XMapStudio.Infrastructure.Events;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class ConfigPropertyGroup : NotificationObject
    {
        private ObservableCollection<ConfigProperty> _properties;
        private string _name;
        private ConfigProperty _selectedItem;
        private IEventAggregator _eventAggregator;

        public ConfigPropertyGroup(IEventAggregator eventAggregator, List<ConfigProperty> properties, string group)
        {
            _properties = new ObservableCollection<ConfigProperty>();
            // String equality is ordinal, so a property whose Group is null never joins the
            // empty-named group. Input order is kept.
            foreach (ConfigProperty property in properties.Where(x => x.Group == group))
            {
                Properties.Add(property);
            }
            // SelectedItem's setter depends on this aggregator being non-null.
            _eventAggregator = eventAggregator;
            _name = group == String.Empty ? Messages.GroupViewModel_DefaultGroupName : group;
        }

        public ObservableCollection<ConfigProperty> Properties
        {
            get
            {
                return _properties;
            }
            // Replacing the collection raises no change notification, so bound views keep showing
            // the old collection.
            set
            {
                _properties = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public ConfigProperty SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // Publishing happens before the property-change notification, and happens on every
                // assignment, including null or the same item again.
                _selectedItem = value;
                var @event = _eventAggregator.GetEvent<DataGridRowSelectedEvent<ConfigProperty>>();
                @event.Publish(_selectedItem);
                RaisePropertyChanged("SelectedItem");
            }

        }

    }
}
