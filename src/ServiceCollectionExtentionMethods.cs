/*
 * Registers the MDM client in a service collection. It binds MdmClientOptions from the "Mdm"
 * configuration section, then applies the application name and any builder settings on top. It
 * adds the client, server and module singletons plus a transient entity-type resolver. A second
 * method registers a custom resolver type.
 */
using Microsoft.Extensions.DependencyInjection;

using Cyriren.Mdm.Service;
using Cyriren.Mdm.Service.Http;
using Cyriren.Mdm.Service.Modules;

namespace Cyriren.Mdm;

public static class ServiceCollectionExtentionMethods
{
    public static IServiceCollection AddMdmClient(
               IServiceCollection services,
               string applicationName,
               Action<MdmClientOptionsBuilder>? buildOptions = null)
    {
        services
            .AddOptions<MdmClientOptions>()
            .BindConfiguration("Mdm");

        // ApplicationName is set with or without a builder callback, over the "Mdm" section.
        if (buildOptions != null)
        {
            services.PostConfigure<MdmClientOptions>(options =>
            {
                options.ApplicationName = applicationName;

                // A fresh builder and callback run whenever the options are built, so the callback
                // executes at options resolution, not during registration.
                var builder = new MdmClientOptionsBuilder();

                buildOptions(builder);

                builder.Build(options);
            });
        }
        else
        {
            services.PostConfigure<MdmClientOptions>(options => options.ApplicationName = applicationName);
        }

        services.AddSingleton<IMdmClient, MdmClient>();
        services.AddSingleton<IMdmServerModules, HttpMdmServerModules>();
        services.AddSingleton<IMdmServer, HttpMdmServer>();

        services.AddTransient<IMdmEntityTypeResolver, MdmEntityTypeResolverFromOptions>();

        return services;
    }

    public static IServiceCollection AddMdmEntityTypeResolver<T>(
        IServiceCollection services)
        where T : class, IMdmEntityTypeResolver
    {
        // When called after AddMdmClient, T is the last registration, so it is the one a single
        // IMdmEntityTypeResolver resolves to.
        services.AddTransient<IMdmEntityTypeResolver, T>();

        return services;
    }
}
