/*
 * Wraps one static Autofac ContainerBuilder: types are registered through RegisterType,
 * BuildContainer turns the builder into Container, and Resolve and ResolveOptional read from it.
 * Container stays null until BuildContainer runs, and registrations made after a build never reach
 * the built container. RecreateContainer starts a fresh builder and clears the built flag, so the
 * next BuildContainer builds from the new registrations only.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Infrastructure
{
    public static class AppContainer
    {
        /// <summary>
        /// Set after the first build; BuildContainer checks it so repeated calls keep the existing
        /// container instead of building the same builder twice.
        /// </summary>
        private static bool _initilized = false;
        private static ContainerBuilder builder = new ContainerBuilder();

        public static IContainer Container { get; private set; }

        public static IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterType<T>() where T : class
        {
            return builder.RegisterType<T>();
        }

        public static IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterType<TInterface, T>() where TInterface : class where T : class, TInterface
        {
            return builder.RegisterType<T>().As<TInterface>();
        }

        public static TInterface Resolve<TInterface>(params (string Key, object Value)[] parameters) where TInterface : class
        {
            // Each tuple becomes a NamedParameter matched by constructor parameter name, so
            // ("count", 5) passes 5 to a parameter named count; no arguments give an empty
            // sequence.
            IEnumerable<NamedParameter> parms = parameters.Select(parameter => new NamedParameter(parameter.Key, parameter.Value));
            return Container.Resolve<TInterface>(parms);
        }

        internal static TInterface ResolveOptional<TInterface>() where TInterface : class
        {
            // Returns null instead of throwing when TInterface has no registration.
            return Container.ResolveOptional<TInterface>();
        }

        public static void BuildContainer()
        {
            if (!_initilized)
            {
                Container = builder.Build();
                _initilized = true;
            }
        }

        public static void RecreateContainer()
        {
            // Earlier registrations are dropped, while Container keeps the old container until
            // BuildContainer is called again.
            builder = new ContainerBuilder();
            _initilized = false;
        }
    }
}
