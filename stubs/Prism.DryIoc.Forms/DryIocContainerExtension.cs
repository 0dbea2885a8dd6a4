// Stands in for Prism.DryIoc's DryIocContainerExtension: Prism's container interfaces over a DryIoc container.
using System;
using System.Collections.Generic;
using System.Linq;
using DryIoc;
using Prism.Ioc;

namespace Prism.DryIoc
{
    /// <summary>Prism's registry and provider, forwarding to <see cref="Instance"/>; names (pages, dialogs) map to types here.</summary>
    public class DryIocContainerExtension : IContainerExtension
    {
        private readonly Dictionary<string, Type> _named = new Dictionary<string, Type>();

        public DryIocContainerExtension(IContainer container)
        {
            Instance = container;
            container.RegisterInstance(typeof(IContainerExtension), this);
            container.RegisterInstance(typeof(IContainerProvider), this);
            container.RegisterInstance(typeof(IContainerRegistry), this);
        }

        /// <summary>The DryIoc container underneath.</summary>
        public IContainer Instance { get; }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, instance);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.Register(from, to, Reuse.Singleton);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to)
        {
            Instance.Register(from, to, Reuse.Transient);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            lock (_named)
            {
                _named[name] = to;
            }
            Instance.Register(to, to, Reuse.Transient);
            return this;
        }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type);
        }

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters)
        {
            return Instance.Resolve(type, parameters.Select(p => p.Instance).ToArray());
        }

        /// <summary>
        /// The type argument is ignored in this stub, and the name alone picks the registered type.
        /// Prism's DryIoc extension resolves the type with the name as its service key.
        /// </summary>
        public object Resolve(Type type, string name)
        {
            Type target;
            lock (_named)
            {
                if (!_named.TryGetValue(name, out target))
                {
                    throw new ContainerException($"Nothing is registered under the name '{name}'.");
                }
            }
            return Instance.Resolve(target);
        }
    }
}
