using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm;

/// <summary>
/// Collects connection choice and type registrations, then copies them onto options in Build.
/// </summary>
public class MdmClientOptionsBuilder
{
    internal Dictionary<Type, EntityType> EntityTypesResolver { get; } = new();
    
    internal MdmClientOptionsBuilder() {}
    
    internal string? Host { get; set; }
    internal string? MdmRoute { get; set; }
    internal Func<IServiceProvider, HttpClient> CreateHttpClient { get; set; } = null!;

    /// <summary>
    /// Only non-empty values overwrite, so fields not set by the builder keep their previous option
    /// values.
    /// </summary>
    internal void Build(MdmClientOptions options)
    {
        if (!string.IsNullOrEmpty(Host))
            options.Host = Host;
        if (!string.IsNullOrEmpty(MdmRoute))
            options.MdmRoute = MdmRoute;
        if (CreateHttpClient != null)
            options.CreateHttpClient = CreateHttpClient;
        
        // Later registrations of the same type replace earlier ones in the options.
        foreach (var item in EntityTypesResolver)
            options.EntityTypesResolver[item.Key] = item.Value;
    }

    /// <summary>
    /// Доступ к MDM Service через HTTP на указанном адресе по указанному маршруту.
    /// 
    /// Актуально, когда само приложение (в котором запущен MDM Client) не имеет опыта работы с
    /// HttpClient, например если приложение реализовано, как консоль текстовых команд.
    /// </summary>
    public MdmClientOptionsBuilder UseWebServer(string hostAddress, string mdmRoute)
    {
        Host = hostAddress;
        MdmRoute = mdmRoute;
        // Null makes Build keep the options' existing factory, normally the default one using
        // Host.
        CreateHttpClient = null!;
        
        return this;
    }

    /// <summary>
    /// Доступ к MDM Service через HTTP на адресе и по пути, обеспечиваемые указанной делегатом HttpClient.
    /// </summary>
    public MdmClientOptionsBuilder UseHttpClient(Func<IServiceProvider, HttpClient> createHttpClientDelegate, string mdmRoute)
    {
        // Host is left unset so the delegate's client decides the address.
        Host = null;
        MdmRoute = mdmRoute;
        CreateHttpClient = createHttpClientDelegate;
        
        return this;
    }

    /// <summary>
    /// Доступ к MDM Service через HTTP на адресе по пути, указанными в настройках приложения. 
    /// 
    /// Потребует регистрации стандартного HttpClient, например с помощью AddHttpClient и AddStandardResilienceHandler.
    /// </summary>
    public MdmClientOptionsBuilder UseApplicationHostHttpClient(string mdmRoute)
    {
        Host = null;
        MdmRoute = mdmRoute;
        // Requires an HttpClient registered in the container; resolution throws otherwise.
        CreateHttpClient = serviceProvider => serviceProvider.GetRequiredService<HttpClient>();
        
        return this;
    }
    
    public MdmClientOptionsBuilder AddEntityType<T>(string entityType, Func<T, Guid> getId)
    {
        // Dictionary Add throws if the same T is registered twice in one builder.
        EntityTypesResolver.Add(typeof(T), new EntityType
        {
            TypeName = entityType,
            GetEntityIdDelegate = x => getId((T)x)
        });
        return this;
    }
}
