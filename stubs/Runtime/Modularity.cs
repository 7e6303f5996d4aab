// Stand-in for the Em2s modularity: module base classes and attributes, the module catalog (the enabled or the entry
// assembly's modules and their [ModuleDependency] chain) and AddModularityInfrastructure, which registers the modules' services
// and the runtime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.Modularity;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Runtime.Configuration;
using FendaVia.Em2s.Runtime.Services;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Settings;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace FendaVia.Em2s.Modularity
{
    public abstract class Em2sModule
    {
        public virtual string Name => GetType().Name;

        protected internal virtual void OnConfigureServices(IServiceCollection services)
        {
        }

        protected internal virtual void OnConfigureMvc(IMvcBuilder builder)
        {
            builder.AddApplicationPart(GetType().Assembly);
        }

        protected internal virtual void OnMapEndpoints(IEndpointRouteBuilder endpoints)
        {
        }
    }

    public sealed class ModuleCatalog
    {
        private ModuleCatalog(IReadOnlyList<Em2sModule> modules)
        {
            Modules = modules;
        }

        // Dependencies come before the modules that depend on them.
        public IReadOnlyList<Em2sModule> Modules { get; }

        internal List<ServiceDescriptor> ApplicationHostedServices { get; } = new List<ServiceDescriptor>();

        public IEnumerable<Em2sModule> WithDependencies(Em2sModule module)
        {
            yield return module;
            foreach (var dependency in module.GetType().GetCustomAttributes<ModuleDependencyAttribute>())
            foreach (var m in WithDependencies(Modules.First(x => x.GetType() == dependency.ModuleType)))
            {
                yield return m;
            }
        }

        // The modules named by Modularity:EnabledModules (--modules), else the entry assembly's ones.
        internal static ModuleCatalog Load(IConfiguration configuration)
        {
            var roots = ModuleTypes(Assembly.GetEntryAssembly());
            var enabled = configuration?["Modularity:EnabledModules"]?.Split(',', ';');
            if (roots.Count == 0 || enabled != null)
            {
                roots = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(ModuleTypes)
                    .Where(t => enabled == null || enabled.Contains(t.Name)).ToList();
            }
            var ordered = new List<Type>();
            foreach (var type in roots)
            {
                Visit(type, ordered);
            }
            return new ModuleCatalog(ordered.Select(t => (Em2sModule)Activator.CreateInstance(t)).ToList());
        }

        internal static ModuleCatalog From(IServiceCollection services)
        {
            return (ModuleCatalog)services.First(d => d.ServiceType == typeof(ModuleCatalog)).ImplementationInstance;
        }

        private static List<Type> ModuleTypes(Assembly assembly)
        {
            if (assembly == null || assembly == typeof(Em2sModule).Assembly)
            {
                return new List<Type>();
            }
            return assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(Em2sModule).IsAssignableFrom(t)).ToList();
        }

        private static void Visit(Type type, List<Type> ordered)
        {
            if (ordered.Contains(type))
            {
                return;
            }
            foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>())
            {
                Visit(dependency.ModuleType, ordered);
            }
            ordered.Add(type);
        }
    }
}

namespace Lordetro.Em2s.Application.Modularity
{
    public abstract class InfluxModule : Em2sModule
    {
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type moduleType)
        {
            ModuleType = moduleType;
        }

        public Type ModuleType { get; }
    }
}

namespace FendaVia.Em2s.Core
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IgnoreLicenseCheckAttribute : Attribute
    {
    }
}

namespace Lordetro.Em2s.Application.Settings
{
    public static class ModuleRegistrationMediator
    {
        public static IEnumerable<string> ClientModulesNames { get; internal set; } = Array.Empty<string>();
    }
}

namespace Lordetro.Em2s.Application.Foundation.Modularity
{
    public static class ModularityServiceCollectionExtensions
    {
        public static IServiceCollection AddModularityInfrastructure(this IServiceCollection services)
        {
            var context = services.FirstOrDefault(d => d.ServiceType == typeof(HostBuilderContext))?.ImplementationInstance;
            var catalog = ModuleCatalog.Load((context as HostBuilderContext)?.Configuration);
            services.AddSingleton(catalog);
            ModuleRegistrationMediator.ClientModulesNames = catalog.Modules.Select(m => m.Name).ToArray();
            // The runtime (and its licence check) starts before the modules' hosted services.
            services.AddHostedService(sp => sp.GetRequiredService<Em2sRuntime>());

            foreach (var module in catalog.Modules)
            {
                var before = services.Where(d => d.ServiceType == typeof(IHostedService)).ToList();
                module.OnConfigureServices(services);
                catalog.ApplicationHostedServices.AddRange(services.Where(d => d.ServiceType == typeof(IHostedService)).Except(before));
            }

            services.AddSingleton(sp =>
            {
                var options = new Em2sRuntimeOptions(sp.GetRequiredService<IConfiguration>());
                foreach (var configure in sp.GetServices<Action<Em2sRuntimeOptions>>())
                {
                    configure(options);
                }
                return options;
            });
            services.AddSingleton(sp => sp.GetRequiredService<Em2sRuntimeOptions>().Runtime);
            services.TryAddSingleton<ISiteApplicationInstance>(sp => sp.GetRequiredService<Em2sRuntimeConfiguration>());
            services.TryAddSingleton<FendaVia.Em2s.IServiceProvider>(sp => new Em2sServiceProvider(sp));
            services.TryAddSingleton<IRuntimeVersionManager, RuntimeVersionManager>();
            services.AddSingleton<Em2sRuntime>();
            services.AddSingleton<IEm2sRuntime>(sp => sp.GetRequiredService<Em2sRuntime>());
            return services;
        }
    }
}
