using Microsoft.Extensions.DependencyInjection;

using Cyriren.Mdm.Service;
using Cyriren.Mdm.Service.Http;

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

        // ApplicationName is only set when a builder callback is given; otherwise it comes from
        // the "Mdm" configuration section or stays unset.
        if (buildOptions != null)
        {
            // PostConfigure runs after the configuration binding, so values set by the builder
            // override those read from the "Mdm" section.
            services.PostConfigure<MdmClientOptions>(options =>
            {
                options.ApplicationName = applicationName;

                var builder = new MdmClientOptionsBuilder();

                buildOptions(builder);

                builder.Build(options);
            });
        }

        services.AddSingleton<IMdmClient, MdmClient>();
        services.AddSingleton<IMdmServer, HttpMdmServer>();

        services.AddTransient<IMdmEntityTypeResolver, MdmEntityTypeResolverFromOptions>();

        return services;
    }

    public static IServiceCollection AddMdmEntityTypeResolver<T>(
        IServiceCollection services)
        where T : class, IMdmEntityTypeResolver
    {
        // A resolver registered after AddMdmClient wins when one IMdmEntityTypeResolver is
        // resolved, since the last registration is used.
        services.AddTransient<IMdmEntityTypeResolver, T>();

        return services;
    }
}
