// Joins the MDM client as a host does: the "Mdm" section comes from the command line, as in
// --Mdm:Host=http://127.0.0.1:5080 --Mdm:MdmRoute=api/mdm
using System.Collections.Concurrent;
using Cyriren.Mdm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// Registers Product under the entity type name "product", with its Id as the record id; the host
// and route come from the Mdm section on the command line.
builder.Services.AddMdmClient("example", options => options.AddEntityType<Product>("product", x => x.Id));
using var host = builder.Build();

var client = host.Services.GetRequiredService<IMdmClient>();
var registry = client.GetRegistry<Product>();
var events = new ConcurrentQueue<string>();
// The handlers only add to a ConcurrentQueue, since events arrive on the connection while the main
// flow goes on; they are printed at the end, and the subscription ends when the program leaves.
using var subscription = registry.SubscribeOnEvents(new MdmEventsHandler<Product>(
    (entity, _) => Record($"created {entity.ActualVersion.Model}"),
    (entity, _) => Record($"updated {entity.ActualVersion.Model}"),
    (id, _) => Record($"deleted {id}")));
Task Record(string item)
{
    events.Enqueue(item);
    return Task.CompletedTask;
}
// The event connection starts in the background.
await Task.Delay(TimeSpan.FromSeconds(1));

var tea = new Product(Guid.NewGuid(), "Green tea", 4.5m);
var coffee = new Product(Guid.NewGuid(), "Coffee", 7m);
Console.WriteLine($"saved: {(await registry.CreateOrUpdate(tea, default))?.ActualVersion.Model}");
Console.WriteLine($"saved: {(await registry.CreateOrUpdate(coffee, default))?.ActualVersion.Model}");
// The with-expression keeps tea's Id, so this adds a new version to the existing record rather
// than creating another, and the subscriber is told of an update.
Console.WriteLine($"updated: {(await registry.CreateOrUpdate(tea with { Price = 5m }, default))?.ActualVersion.Model}");

var read = await registry.GetById(tea.Id, default);
// GetById answers with the version it found, so Version is read here rather than ActualVersion.
Console.WriteLine($"read: {read?.Version.Model}, version {read?.Version.Id} from {read?.Version.SourceApplication}");
foreach (var entity in await registry.LoadAll(default))
    Console.WriteLine($"listed: {entity.ActualVersion.Model}");
// At most 10 matching entities come back.
foreach (var entity in await registry.Search("tea", 10, default))
    Console.WriteLine($"found by 'tea': {entity.ActualVersion.Model}");
Console.WriteLine($"read untyped: {(await client.GetById("product", coffee.Id, default))?.Version.Model}");
Console.WriteLine($"deleted: {await registry.Delete(coffee.Id, default)}");
// Deleting a record that is already deleted shows what Delete returns when nothing live is left.
Console.WriteLine($"deleted again: {await registry.Delete(coffee.Id, default)}");

var modules = host.Services.GetRequiredService<IMdmModulesManager>();
// The draft is saved before PublishModule is called for the same module id.
await modules.SaveModuleDraft("prices", """{ "name": "Prices" }""", default);
await modules.PublishModule("prices", default);
foreach (var module in await modules.LoadMdmModules(default))
    Console.WriteLine($"module: {module.Id} '{module.Name}'");

// Waits again so the events of the saves and the delete can arrive; any event that comes later is
// not printed.
await Task.Delay(TimeSpan.FromSeconds(1));
foreach (var item in events)
    Console.WriteLine($"event: {item}");

record Product(Guid Id, string Name, decimal Price);
