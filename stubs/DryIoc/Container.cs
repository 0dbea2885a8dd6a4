// Stands in for DryIoc's Container: registrations by service type, singleton/transient reuse,
// constructor injection (the longest constructor it can satisfy), IEnumerable<T> (and List<T>) of every
// registration in order, Func<T> that resolves T when called, and unregistered concrete classes built as transients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DryIoc
{
    /// <summary>A small dependency-injection container.</summary>
    public class Container : IContainer
    {
        private readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();
        private readonly object _sync = new object();

        [ThreadStatic]
        private static HashSet<Type> _building;

        public Container()
        {
            RegisterInstance(typeof(IContainer), this);
            RegisterInstance(typeof(IResolver), this);
            RegisterInstance(typeof(IRegistrator), this);
        }

        /// <inheritdoc/>
        public void Register(Type[] serviceTypes, Type implementationType, IReuse reuse, IfAlreadyRegistered? ifAlreadyRegistered)
        {
            if (implementationType.IsAbstract)
            {
                throw new ContainerException($"Cannot register abstract type {implementationType} as an implementation.");
            }
            // With no IfAlreadyRegistered given, a new registration replaces any earlier one for
            // the same service type. DryIoc's own default, AppendNotKeyed, keeps the earlier ones
            // and adds the new one.
            Add(serviceTypes, new Registration(implementationType, reuse ?? Reuse.Transient, null, false), ifAlreadyRegistered ?? IfAlreadyRegistered.Replace);
        }

        /// <inheritdoc/>
        public void RegisterInstance(Type serviceType, object instance)
        {
            Add(new[] { serviceType }, new Registration(instance?.GetType() ?? serviceType, Reuse.Singleton, instance, true), IfAlreadyRegistered.Replace);
        }

        private bool IsRegistered(Type serviceType)
        {
            lock (_sync)
            {
                return _registrations.TryGetValue(serviceType, out var list) && list.Count > 0;
            }
        }

        /// <inheritdoc/>
        public object Resolve(Type serviceType)
        {
            return Resolve(serviceType, null);
        }

        /// <inheritdoc/>
        public object Resolve(Type serviceType, object[] args)
        {
            var registration = Last(serviceType);
            if (registration != null)
            {
                return registration.GetInstance(this, args);
            }
            if (IsEnumerable(serviceType, out var itemType))
            {
                var items = All(itemType);
                var array = Array.CreateInstance(itemType, items.Length);
                for (var i = 0; i < items.Length; i++)
                {
                    array.SetValue(items[i].GetInstance(this, null), i);
                }
                return array;
            }
            if (IsConcrete(serviceType))
            {
                // DryIoc by default throws for a service type that is not registered. This stub
                // builds it instead.
                return Create(serviceType, args);
            }
            if (IsFunc(serviceType, out var resultType))
            {
                return GetType().GetMethod(nameof(ResolveLater), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(resultType).Invoke(this, null);
            }
            throw new ContainerException($"Unable to resolve {serviceType}: it is not registered.");
        }

        private void Add(Type[] serviceTypes, Registration registration, IfAlreadyRegistered ifAlreadyRegistered)
        {
            lock (_sync)
            {
                foreach (var serviceType in serviceTypes.Distinct())
                {
                    if (!_registrations.TryGetValue(serviceType, out var list))
                    {
                        _registrations[serviceType] = list = new List<Registration>();
                    }
                    if (ifAlreadyRegistered == IfAlreadyRegistered.Replace)
                    {
                        list.Clear();
                    }
                    else if (list.Any(r => r.ImplementationType == registration.ImplementationType))
                    {
                        continue;
                    }
                    list.Add(registration);
                }
            }
        }

        private Registration Last(Type serviceType)
        {
            lock (_sync)
            {
                return _registrations.TryGetValue(serviceType, out var list) && list.Count > 0 ? list[list.Count - 1] : null;
            }
        }

        private Registration[] All(Type serviceType)
        {
            lock (_sync)
            {
                return _registrations.TryGetValue(serviceType, out var list) ? list.ToArray() : new Registration[0];
            }
        }

        private static bool IsEnumerable(Type type, out Type itemType)
        {
            itemType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type.GetGenericArguments()[0] : null;
            return itemType != null;
        }

        private static bool IsFunc(Type type, out Type resultType)
        {
            resultType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>) ? type.GetGenericArguments()[0] : null;
            return resultType != null;
        }

        private Func<T> ResolveLater<T>()
        {
            return () => (T)Resolve(typeof(T));
        }

        private static bool IsConcrete(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type != typeof(string)
                && !typeof(Delegate).IsAssignableFrom(type);
        }

        /// <summary>Framework classes (System.*, Xamarin.*) are not built as unregistered dependencies,
        /// so e.g. NavigationPage(Page root) is not chosen over NavigationPage().</summary>
        private static bool IsFrameworkType(Type type)
        {
            var ns = type.Namespace ?? string.Empty;
            return ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Xamarin.") || ns.StartsWith("Microsoft.");
        }

        private bool CanResolve(Type type)
        {
            if (IsRegistered(type) || IsEnumerable(type, out _) || IsFunc(type, out _)
                || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return true;
            }
            if (!IsConcrete(type) || IsFrameworkType(type))
            {
                return false;
            }
            _building ??= new HashSet<Type>();
            if (!_building.Add(type))
            {
                return false;
            }
            try
            {
                return SelectConstructor(type) != null;
            }
            finally
            {
                _building.Remove(type);
            }
        }

        private ConstructorInfo SelectConstructor(Type type, object[] args = null)
        {
            // DryIoc by default uses a type's single public constructor and throws when there are
            // several. Choosing the longest resolvable constructor here is closer to DryIoc with a
            // constructor-selection rule set.
            return type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => p.HasDefaultValue || Arg(p, args) != null || CanResolve(p.ParameterType)));
        }

        private static object Arg(ParameterInfo parameter, object[] args)
        {
            return args?.FirstOrDefault(a => parameter.ParameterType.IsInstanceOfType(a));
        }

        private object Create(Type type, object[] args)
        {
            var constructor = SelectConstructor(type, args);
            if (constructor == null)
            {
                throw new ContainerException($"Unable to resolve {type}: no public constructor has arguments that can all be resolved.");
            }
            var arguments = constructor.GetParameters()
                .Select(p => Arg(p, args) ?? (p.HasDefaultValue && !CanResolve(p.ParameterType) ? p.DefaultValue : Resolve(p.ParameterType)))
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private sealed class Registration
        {
            private readonly IReuse _reuse;
            private readonly object _lock = new object();
            private object _instance;
            private bool _created;

            public Registration(Type implementationType, IReuse reuse, object instance, bool created)
            {
                ImplementationType = implementationType;
                _reuse = reuse;
                _instance = instance;
                _created = created;
            }

            public Type ImplementationType { get; }

            public object GetInstance(Container container, object[] args)
            {
                if (!_reuse.IsSingleton)
                {
                    return container.Create(ImplementationType, args);
                }
                lock (_lock)
                {
                    if (!_created)
                    {
                        _instance = container.Create(ImplementationType, args);
                        _created = true;
                    }
                    return _instance;
                }
            }
        }
    }
}
