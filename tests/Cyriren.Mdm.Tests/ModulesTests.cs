/*
 * Checks the module manager against the shared server: a draft saved and then published loads
 * exactly once, with its name taken from the draft JSON, while saving a non-JSON draft or
 * publishing a never-drafted id throws.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

[Collection("server")]
public class ModulesTests(MdmServerFixture server)
{
    [Fact]
    public async Task A_published_draft_is_loaded_and_a_refused_draft_or_publish_throws()
    {
        using var provider = server.Join("person");
        var modules = provider.GetRequiredService<IMdmModulesManager>();
        var bundle = "bundle-" + Guid.NewGuid();

        await modules.SaveModuleDraft(bundle, """{ "name": "Prices" }""", default);
        await modules.PublishModule(bundle, default);

        var module = Assert.Single(await modules.LoadMdmModules(default), x => x.Id == bundle);
        Assert.Equal("Prices", module.Name);
        Assert.False(module.Runtime.Invalid);
        // xUnit's ThrowsAsync<Exception> matches only the exact Exception type, so a derived
        // exception type would fail here.
        await Assert.ThrowsAsync<Exception>(() => modules.SaveModuleDraft(bundle, "not json", default));
        await Assert.ThrowsAsync<Exception>(() => modules.PublishModule("bundle-" + Guid.NewGuid(), default));
    }
}
