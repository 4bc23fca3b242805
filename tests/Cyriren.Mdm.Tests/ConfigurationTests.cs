using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

[Collection("server")]
public class ConfigurationTests(MdmServerFixture server)
{
    private static async Task AssertSavesAndReads(ServiceProvider provider)
    {
        var client = provider.GetRequiredService<IMdmClient>();
        var person = new Person(Guid.NewGuid(), "Ann");

        await client.CreateOrUpdate(person, default);

        // Reads by type name through the client itself, not a registry, so the untyped read path
        // is tested too.
        var read = (await client.GetById(PersonResolver.TypeName, person.Id, default))!.Version;
        Assert.Equal(person, read.Model);
        // "test" is the application name passed to AddMdmClient in every case here.
        Assert.Equal("test", read.SourceApplication);
    }

    [Fact]
    public async Task Signed_in_registration_saves_and_reads()
    {
        using var provider = Mdm.Join(services => services
            .AddMdmClient("test", new Uri(server.Host), MdmServerFixture.Route)
            .AddMdmEntityTypeResolver<PersonResolver>());

        await AssertSavesAndReads(provider);
    }

    [Fact]
    public async Task The_Mdm_section_points_the_client_unless_the_builder_does()
    {
        var section = new Dictionary<string, string?> { ["Mdm:Host"] = server.Host, ["Mdm:MdmRoute"] = MdmServerFixture.Route };
        using var fromSection = Mdm.Join(services => services.AddMdmClient("test", options => options
            .AddEntityType<Person>(PersonResolver.TypeName, x => x.Id)), section);
        await AssertSavesAndReads(fromSection);
        using var withoutBuilder = Mdm.Join(services => services.AddMdmClient("test").AddMdmEntityTypeResolver<PersonResolver>(), section);
        await AssertSavesAndReads(withoutBuilder);
        // Calls AddMdmClient through ServiceCollectionExtentionMethods by name, so that class's
        // method is the one tested.
        using var older = Mdm.Join(services => ServiceCollectionExtentionMethods.AddMdmClient(services, "test").AddMdmEntityTypeResolver<PersonResolver>(), section);
        await AssertSavesAndReads(older);

        // This section points at a route that does not exist, so the save works only if
        // UseWebServer in the builder wins over the section.
        var elsewhere = new Dictionary<string, string?> { ["Mdm:Host"] = server.Host, ["Mdm:MdmRoute"] = "elsewhere" };
        using var fromBuilder = Mdm.Join(services => services.AddMdmClient("test", options => options
            .UseWebServer(server.Host, MdmServerFixture.Route)
            .AddEntityType<Person>(PersonResolver.TypeName, x => x.Id)), elsewhere);
        await AssertSavesAndReads(fromBuilder);
    }

    [Fact]
    public async Task An_answer_other_than_200_throws()
    {
        // ASP.NET Core answers 404 for a route nothing is mapped to. Assert.ThrowsAsync<Exception>
        // demands exactly Exception, not a derived type.
        using var provider = Mdm.Join(services => services.AddMdmClient("test", options => options
            .UseWebServer(server.Host, "wrong/route")
            .AddEntityType<Person>(PersonResolver.TypeName, x => x.Id)));
        var client = provider.GetRequiredService<IMdmClient>();

        await Assert.ThrowsAsync<Exception>(() => client.CreateOrUpdate(new Person(Guid.NewGuid(), "Ann"), default));
    }
}
