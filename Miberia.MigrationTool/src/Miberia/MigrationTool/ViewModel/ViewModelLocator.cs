/*
 * Wires up a minimal service locator keyed by full type name and exposes the main view model for
 * data binding. The static constructor installs SimpleServiceLocator as the CommonServiceLocator
 * provider. It then registers the data service, the event aggregator and finally MainViewModel,
 * whose constructor arguments are resolved from what is already registered. Main returns that
 * single shared instance on each read until ResetMain replaces it.
 */
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Miberia.MigrationTool.ViewModel;
using Miberia.MigrationTool.Model;
using Miberia.MigrationTool.Design;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miberia.MigrationTool.ViewModel
{
    internal class SimpleServiceLocator: IServiceLocator
    {
        public static readonly SimpleServiceLocator Instance = new SimpleServiceLocator();
        /// <summary>
        /// Maps a type's FullName to its one instance; registering the same type again overwrites
        /// the earlier entry.
        /// </summary>
        Dictionary<string, object> _singletons = new Dictionary<string, object>();

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            throw new NotImplementedException();
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            throw new NotImplementedException();
        }

        public TService GetInstance<TService>(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Lookup uses the dictionary indexer, so asking for an unregistered type throws
        /// KeyNotFoundException rather than returning null.
        /// </summary>
        public TService GetInstance<TService>()
        {
            return (TService)_singletons[typeof(TService).FullName];
        }

        public object GetInstance(Type serviceType, string key)
        {
            throw new NotImplementedException();
        }

        public object GetInstance(Type serviceType)
        {
            return _singletons[serviceType.FullName];
        }

        public object GetService(Type serviceType)
        {
            throw new NotImplementedException();
        }

        internal void Register<T1, T2>() where T2: new()
        {
            _singletons[typeof(T1).FullName] = new T2();
        }

        internal void Register<T1>()
        {
            // get constructors params
            var args = typeof(T1).GetConstructors().First().GetParameters().Select(p => GetInstance(p.ParameterType)).ToList();

            _singletons[typeof(T1).FullName] = typeof(T1).GetConstructors().First().Invoke(args.ToArray());
        }
    }
    
    /// <summary>
    /// This class contains references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleServiceLocator.Instance);
            SimpleServiceLocator.Instance.Register<IDataService, DataService>();
            SimpleServiceLocator.Instance.Register<IEventAggregator, EventAggregator>();
            SimpleServiceLocator.Instance.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Builds a fresh MainViewModel with the current dependencies; later reads of Main return
        /// the new instance, while earlier holders keep the old one.
        /// </summary>
        public static void ResetMain() 
        {
            SimpleServiceLocator.Instance.Register<MainViewModel>();
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
            
        }
    }
}
