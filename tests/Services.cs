/*
 * Builds the application's dependency container once, lazily and synchronously, and resolves test
 * services from it.
 */
using System;
using Sony.Norraro.Bootstrap;
using StructureMap;

namespace Norraro.Tests
{
    public static class Services
    {
        private static readonly Lazy<IContainer> _container = new Lazy<IContainer>(() => new Bootstrapper().InitializeAsync().GetAwaiter().GetResult());

        public static T Get<T>() => _container.Value.GetInstance<T>();
    }
}
