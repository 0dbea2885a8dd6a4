using System;

namespace Cyvotro.Common.DI
{
    /// <summary>
    /// Marks a service class meant to live once per container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SingletonAttribute : Attribute
    {
    }
}
