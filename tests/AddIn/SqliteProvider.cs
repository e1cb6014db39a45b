using System;
using System.Data.Common;

namespace velveto.Tests.AddIn
{
    /// <summary>
    /// Reads the provider registrations of the domain's configuration when the test assembly loads,
    /// before any test creates another AppDomain: under Mono, a first read after that misses the
    /// SQLite provider of Tests.dll.config. In a domain without the registration it does nothing.
    /// </summary>
    internal static class SqliteProvider
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            try
            {
                DbProviderFactories.GetFactory("System.Data.SQLite");
            }
            catch (ArgumentException)
            {
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
