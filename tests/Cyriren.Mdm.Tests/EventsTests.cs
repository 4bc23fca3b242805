using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

[Collection("server")]
public class EventsTests(MdmServerFixture server)
{
    private readonly Channel<(string Kind, Guid Id)> _events = Channel.CreateUnbounded<(string, Guid)>();

    /// <summary>
    /// The next event of the record, or null when none comes within the timeout.
    /// </summary>
    private async Task<string?> Next(Guid id, TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var item = await _events.Reader.ReadAsync(cancellation.Token);
                if (item.Id == id) return item.Kind;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    [Fact]
    public async Task Created_updated_and_deleted_reach_a_subscriber_until_it_unsubscribes()
    {
        using var provider = server.Join("person-" + Guid.NewGuid());
        var registry = provider.GetRequiredService<IMdmClient>().GetRegistry<Person>();
        var subscription = registry.SubscribeOnEvents(new MdmEventsHandler<Person>(
            (entity, _) => _events.Writer.WriteAsync(("created " + entity.ActualVersion.Model.Name, entity.Id)).AsTask(),
            (entity, _) => _events.Writer.WriteAsync(("updated " + entity.ActualVersion.Model.Name, entity.Id)).AsTask(),
            (id, _) => _events.Writer.WriteAsync(("deleted", id)).AsTask()));

        // The connection starts in the background: save new records until one's event arrives.
        Person? person = null;
        for (var attempt = 0; attempt < 40 && person == null; attempt++)
        {
            var probe = new Person(Guid.NewGuid(), "Ann");
            await registry.CreateOrUpdate(probe, default);
            if (await Next(probe.Id, TimeSpan.FromMilliseconds(250)) == "created Ann")
                person = probe;
        }
        Assert.NotNull(person);

        await registry.CreateOrUpdate(person with { Name = "Anna" }, default);
        Assert.Equal("updated Anna", await Next(person.Id, TimeSpan.FromSeconds(10)));
        await registry.Delete(person.Id, default);
        Assert.Equal("deleted", await Next(person.Id, TimeSpan.FromSeconds(10)));

        subscription.Dispose();
        var late = new Person(Guid.NewGuid(), "Bob");
        await registry.CreateOrUpdate(late, default);
        Assert.Null(await Next(late.Id, TimeSpan.FromSeconds(1)));
    }
}
