using Microsoft.Extensions.DependencyInjection;
using Cyriren.Mdm;
using Cyriren.Mdm.Service;
using Cyriren.Mdm.Service.Http;
using Cyriren.Mdm.Service.Modules;
using Solo.Butler.ConfidentialClient;
using System;
using System.Net.Http;

namespace Cyriren.Mdm;

public static class ServiceCollectionExtensionMethods
{
    /// <summary>
    /// Регистрирует типизированный HTTP-клиент для работы с MDM API и подготавливает все
    /// сервисы библиотеки.
    /// </summary>
    /// <param name="services">Коллекция зависимостей.</param>
    /// <param name="applicationName">Имя текущего приложения в системе MDM.</param>
    /// <param name="apiHost">Адрес API MDM-сервера; должен быть абсолютным.</param>
    /// <param name="mdmRoute">Маршрут MDM API.</param>
    /// <returns>Тот же экземпляр коллекции зависимостей для вызова в цепочке.</returns>
    public static IServiceCollection AddMdmClient(this IServiceCollection services, string applicationName, Uri apiHost, string mdmRoute)
    {
        ArgumentNullException.ThrowIfNull(apiHost);
        // HttpClient.BaseAddress needs an absolute URI. Checking here fails at registration
        // instead of at the first client creation.
        if (!apiHost.IsAbsoluteUri)
        {
            throw new ArgumentException("MDM API host must be an absolute URI.", nameof(apiHost));
        }

        // HttpClient с аутентификацией через AD.
        services.AddHttpClient("mdm", client => client.BaseAddress = apiHost)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                UseDefaultCredentials = true,
                UseCookies = false
            })
            .AddButlerClientCredentials("mdm.api");

        // Настройка в рамках библиотеки. HTTP-клиент берется по имени 'mdm'.
        services.AddMdmClient(applicationName, options => options
            .UseHttpClient(provider => provider
                .GetRequiredService<IHttpClientFactory>()
                .CreateClient("mdm"), mdmRoute));

        // Разрешение аутентификации для запросов к MDM - через ClientCredentialsTokenProvider.
        services.AddOptions<MdmClientOptions>()
            .PostConfigure<IClientCredentialsTokenProvider>((options, tokens) =>
            {
                // This post-configure is registered after the one added by the inner AddMdmClient
                // call. Post-configures run in registration order, so this provider overrides any
                // set by the builder. A token is requested each time the provider is called, using
                // the same "mdm.api" name as AddButlerClientCredentials.
                options.AccessTokenProvider = async () =>
                    await tokens.GetAsync("mdm.api", default);
            });

        return services;
    }

    /// <summary>
    /// Регистрирует клиент к MDM-серверу.
    /// </summary>
    /// <param name="services">Коллекция зависимостей.</param>
    /// <param name="applicationName">Имя текущего приложения в системе MDM. Добавляет <see cref="MdmClientOptions.ApplicationName"/>, который можно также получить из конфигурации.</param>
    /// <param name="buildOptions">
    /// Делегат для дополнительной ручной настройки клиента через <see cref="MdmClientOptionsBuilder"/>.
    /// Обычный способ конфигурации — секция <c>Mdm</c> в конфигурации, которая уже учтена.
    /// </param>
    /// <returns>Тот же экземпляр коллекции зависимостей для вызова в цепочке.</returns>
    public static IServiceCollection AddMdmClient(this IServiceCollection services, string applicationName, Action<MdmClientOptionsBuilder>? buildOptions = null)
    {
        // Registered before any PostConfigure, so values from the Mdm section are read first and
        // overridden later.
        services.AddOptions<MdmClientOptions>().BindConfiguration("Mdm");
        // The applicationName argument overrides the Mdm section, with or without buildOptions.
        if (buildOptions != null)
        {
            // Конфигурация выполняется после чтения секции Mdm,
            // поэтому ручные настройки переопределяют значения из конфигурации.
            services.PostConfigure<MdmClientOptions>(options =>
            {
                options.ApplicationName = applicationName;

                // A new builder is made each time options are created, so buildOptions may run
                // more than once.
                MdmClientOptionsBuilder optionsBuilder = new();
                buildOptions(optionsBuilder);
                optionsBuilder.Build(options);
            });
        }
        else
        {
            services.PostConfigure<MdmClientOptions>(options => options.ApplicationName = applicationName);
        }

        services.AddSingleton<IMdmClient, MdmClient>();
        services.AddSingleton<IMdmServerModules, HttpMdmServerModules>();
        services.AddSingleton<IMdmServer, HttpMdmServer>();

        // Several IMdmEntityTypeResolver registrations coexist. Resolving one service returns the
        // last registered, and IEnumerable returns all of them.
        services.AddSingleton<IMdmEntityTypeResolver, MdmEntityTypeResolverFromOptions>();

        // Динамический resolver; IMdmEntityTypeResolver по нему возвращает тот же экземпляр.
        services.AddSingleton<DynamicMdmEntityTypeResolver>(_ => new DynamicMdmEntityTypeResolver());
        // Forwards to the singleton, so resolving by concrete type or through the interface gives
        // the same instance.
        services.AddTransient<IMdmEntityTypeResolver>(sp => sp.GetRequiredService<DynamicMdmEntityTypeResolver>());

        services.AddSingleton<IMdmModulesManager, MdmModulesManager>();
        return services;
    }

    /// <summary>
    /// Регистрирует дополнительную реализацию <see cref="IMdmEntityTypeResolver"/>,
    /// которая будет объединена с остальными зарегистрированными резолверами.
    /// </summary>
    /// <typeparam name="T">Тип реализации резолвера. Должен предоставлять конструктор
    /// без аргументов или конструктор, разрешаемый через <see cref="IServiceProvider"/>.</typeparam>
    /// <param name="services">Коллекция зависимостей.</param>
    /// <returns>Тот же экземпляр коллекции зависимостей для вызова в цепочке.</returns>
    public static IServiceCollection AddMdmEntityTypeResolver<T>(this IServiceCollection services)
        where T : class, IMdmEntityTypeResolver
    {
        // Transient, so each resolution makes a new instance. Because it is registered last, it
        // also becomes the single-service IMdmEntityTypeResolver.
        services.AddTransient<IMdmEntityTypeResolver, T>();
        return services;
    }
}
