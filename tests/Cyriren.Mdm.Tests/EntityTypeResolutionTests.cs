/*
 * Checks each way Person becomes a known entity type: through the builder, through an added
 * resolver, and through a resolver attached to and detached from the dynamic resolver at runtime.
 * AssertResolvesPerson asks all registered resolvers in both directions, takes the first answer
 * that is not null, and checks the type name, the id delegate and that a registry can be made. No
 * call here reaches a server.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

/// <summary>
/// Entity types as MdmClient resolves them; no server is needed, so none listens at the host.
/// </summary>
public class EntityTypeResolutionTests
{
    private const string NoServer = "http://localhost";

    private static void AssertResolvesPerson(ServiceProvider provider, string typeName)
    {
        var resolvers = provider.GetServices<IMdmEntityTypeResolver>().ToList();
        var person = new Person(Guid.NewGuid(), "Ann");
        // Resolvers that do not know Person answer null, so the first non-null answer is the one
        // that counts, whatever the order of registration.
        var entityType = resolvers.Select(x => x.GetEntityType(typeof(Person))).First(x => x != null)!;
        Assert.Equal(typeName, entityType.TypeName);
        // The id delegate takes the model as object and must give back its own Id.
        Assert.Equal(person.Id, entityType.GetEntityIdDelegate(person));
        Assert.Equal(typeof(Person), resolvers.Select(x => x.GetObjectType(typeName)).First(x => x != null));
        Assert.NotNull(provider.GetRequiredService<IMdmClient>().GetRegistry<Person>());
    }

    [Fact]
    public void Entity_type_comes_from_the_builder()
    {
        using var provider = Mdm.Join(services => services.AddMdmClient("test", options => options
            .UseWebServer(NoServer, "api/mdm")
            .AddEntityType<Person>("people", x => x.Id)));

        AssertResolvesPerson(provider, "people");
    }

    [Fact]
    public void Entity_type_comes_from_an_added_resolver()
    {
        using var provider = Mdm.Join(services => services
            .AddMdmClient("test", options => options.UseWebServer(NoServer, "api/mdm"))
            .AddMdmEntityTypeResolver<PersonResolver>());

        AssertResolvesPerson(provider, PersonResolver.TypeName);
    }

    [Fact]
    public async Task Entity_type_comes_from_the_dynamic_resolver_while_attached()
    {
        using var provider = Mdm.Join(services => services.AddMdmClient("test", options => options.UseWebServer(NoServer, "api/mdm")));
        // The dynamic resolver is taken from the container, so resolvers attached to it reach the
        // same client.
        var dynamicResolver = provider.GetRequiredService<DynamicMdmEntityTypeResolver>();
        var client = provider.GetRequiredService<IMdmClient>();

        dynamicResolver.AttachResolver<PersonResolver>();
        AssertResolvesPerson(provider, PersonResolver.TypeName);

        // Unregistered again: the save throws its own error before any server call.
        dynamicResolver.DetachResolver<PersonResolver>();
        // With PersonResolver detached, nothing knows Person: the save must fail with exactly
        // Exception, and its message must name Person's full type name.
        var error = await Assert.ThrowsAsync<Exception>(() => client.CreateOrUpdate(new Person(Guid.NewGuid(), "Ann"), default));
        Assert.Contains(typeof(Person).FullName!, error.Message);
        // GetRegistry for a type that no resolver knows throws at once.
        Assert.Throws<Exception>(() => client.GetRegistry<Uri>());
    }

    [Fact]
    public void Signed_in_registration_refuses_a_relative_host()
    {
        var services = new ServiceCollection();

        // A relative host is refused at registration with ArgumentException.
        Assert.Throws<ArgumentException>(() => services.AddMdmClient("test", new Uri("mdm", UriKind.Relative), "api/mdm"));
    }
}
