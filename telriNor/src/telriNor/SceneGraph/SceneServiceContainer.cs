using System;
using System.Collections.Generic;

namespace telriNor.SceneGraph
{
    /// <summary>
    /// Practical implementation of IServiceProvider interface for XNA game platform.
    /// </summary>
    /// <remarks>The implementation is a bit of a hack, since device is the only known practical usage.</remarks>
    public sealed class SceneServiceContainer : IServiceProvider
    {
        private Dictionary<Type, object> services = new Dictionary<Type, object>();

        public SceneServiceContainer()
        {
        }

        public void AddService(Type service, object provider)
        {
            // Dictionary.Add throws ArgumentException if the type is already registered.
            services.Add(service, provider);
        }

        public object GetService(Type service)
        {
            // A type that was never added returns null.
            object provider;
            services.TryGetValue(service, out provider);
            return provider;
        }
    }
}
