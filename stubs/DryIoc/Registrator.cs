// Stands in for DryIoc's Registrator extensions: Register, RegisterMany, RegisterInstance.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DryIoc
{
    /// <summary>The typed registration forms.</summary>
    public static class Registrator
    {
        public static void Register<TService>(this IRegistrator registrator, IReuse reuse = null, IfAlreadyRegistered? ifAlreadyRegistered = null)
        {
            registrator.Register(new[] { typeof(TService) }, typeof(TService), reuse, ifAlreadyRegistered);
        }

        public static void Register<TService, TImplementation>(this IRegistrator registrator, IReuse reuse = null, IfAlreadyRegistered? ifAlreadyRegistered = null)
            where TImplementation : TService
        {
            registrator.Register(new[] { typeof(TService) }, typeof(TImplementation), reuse, ifAlreadyRegistered);
        }

        public static void Register(this IRegistrator registrator, Type serviceType, Type implementationType, IReuse reuse = null, IfAlreadyRegistered? ifAlreadyRegistered = null)
        {
            registrator.Register(new[] { serviceType }, implementationType, reuse, ifAlreadyRegistered);
        }

        /// <summary>Registers the implementation under itself, its base classes and its interfaces
        /// (public ones only unless <paramref name="nonPublicServiceTypes"/>).</summary>
        public static void RegisterMany<TImplementation>(this IRegistrator registrator, IReuse reuse = null, IfAlreadyRegistered? ifAlreadyRegistered = null, bool nonPublicServiceTypes = false)
        {
            var implementation = typeof(TImplementation);
            var services = new List<Type> { implementation };
            for (var b = implementation.BaseType; b != null && b != typeof(object); b = b.BaseType)
            {
                services.Add(b);
            }
            services.AddRange(implementation.GetInterfaces());
            var serviceTypes = services
                .Where(t => nonPublicServiceTypes || t.IsPublic || t.IsNestedPublic || t == implementation)
                .Where(t => t != typeof(IDisposable))
                .ToArray();
            registrator.Register(serviceTypes, implementation, reuse, ifAlreadyRegistered);
        }

        public static void RegisterInstance<TService>(this IRegistrator registrator, TService instance)
        {
            registrator.RegisterInstance(typeof(TService), instance);
        }
    }
}
