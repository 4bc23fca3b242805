/*
 * Shared pieces of the tests: Person, a resolver that maps Person to "person" in both directions,
 * and Join, which builds a service provider the way a host would. Join registers configuration
 * from the given pairs, or from none when null, and then logging, before the caller's
 * registration, so the client's registration can find both.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

public record Person(Guid Id, string Name);

public class PersonResolver : IMdmEntityTypeResolver
{
    public const string TypeName = "person";

    /// <summary>
    /// Any other type gives null, which lets other registered resolvers answer for it.
    /// </summary>
    public EntityType? GetEntityType(Type objectType) => objectType == typeof(Person)
        ? new EntityType { TypeName = TypeName, GetEntityIdDelegate = x => ((Person)x).Id }
        : null;

    public Type? GetObjectType(string entityType) => entityType == TypeName ? typeof(Person) : null;
}

/// <summary>
/// Joins the library as a program does: configuration, logging, then the caller's registration.
/// </summary>
public static class Mdm
{
    public static ServiceProvider Join(Action<IServiceCollection> register, Dictionary<string, string?>? configuration = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(configuration ?? []).Build());
        services.AddLogging();
        register(services);
        return services.BuildServiceProvider();
    }
}
