/*
 * Drives record storage through the shared server, first with the typed Person registry and then
 * with the client keyed by type name. Each test joins under a name ending in a fresh GUID, and the
 * exact-set LoadAll assertions rely on that name holding only the records the test made. Across an
 * update, the tests check version ids, creation time and source application, search text in a
 * different case, and the true or false that delete returns.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

[Collection("server")]
public class RecordsTests(MdmServerFixture server)
{
    [Fact]
    public async Task Registry_saves_reads_lists_searches_and_deletes()
    {
        using var provider = server.Join("person-" + Guid.NewGuid());
        var registry = provider.GetRequiredService<IMdmClient>().GetRegistry<Person>();
        var ann = new Person(Guid.NewGuid(), "Ann");
        var bob = new Person(Guid.NewGuid(), "Bob");

        var first = await registry.CreateOrUpdate(ann, default);
        await registry.CreateOrUpdate(bob, default);
        // Updating Ann keeps the record's Created value but gives the actual version a new id,
        // while first still holds the original "Ann" model.
        var updated = await registry.CreateOrUpdate(ann with { Name = "Anna" }, default);
        Assert.Equal(ann, first!.ActualVersion.Model);
        Assert.Equal(first.Created, updated!.Created);
        Assert.NotEqual(first.ActualVersion.Id, updated.ActualVersion.Id);

        var read = await registry.GetById(ann.Id, default);
        Assert.Equal("Anna", read!.Version.Model.Name);
        Assert.Equal(updated.ActualVersion.Id, read.Version.Id);
        Assert.Equal("test", read.Version.SourceApplication);

        var all = await registry.LoadAll(default);
        // Both sides are sorted because the order LoadAll returns is not asserted.
        Assert.Equal(new[] { ann.Id, bob.Id }.Order(), all.Select(x => x.Id).Order());
        // Searching "BOB" must still match the stored name "Bob".
        var found = await registry.Search("BOB", 10, default);
        Assert.Equal(bob, Assert.Single(found).ActualVersion.Model);

        Assert.True(await registry.Delete(bob.Id, default));
        Assert.Null(await registry.GetById(bob.Id, default));
        Assert.Equal(ann.Id, Assert.Single(await registry.LoadAll(default)).Id);
    }

    [Fact]
    public async Task Client_saves_reads_lists_and_deletes_by_type_name()
    {
        var typeName = "person-" + Guid.NewGuid();
        using var provider = server.Join(typeName);
        var client = provider.GetRequiredService<IMdmClient>();
        var ann = new Person(Guid.NewGuid(), "Ann");

        var saved = await client.CreateOrUpdate(ann, default);
        Assert.Equal(typeName, saved!.TypeName);
        Assert.Equal(ann, saved.Version.Model);

        var read = await client.GetById(typeName, ann.Id, default);
        Assert.Equal(ann, read!.Version.Model);
        Assert.Equal(ann, Assert.Single(await client.LoadAll(typeName, default)).Version.Model);

        Assert.True(await client.Delete(typeName, ann.Id, default));
        Assert.Null(await client.GetById(typeName, ann.Id, default));
        // Deleting the same id again, or an id that was never saved, returns false instead of
        // throwing.
        Assert.False(await client.Delete(typeName, ann.Id, default));
        Assert.False(await client.Delete(typeName, Guid.NewGuid(), default));
    }
}
