using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

[Collection("server")]
public class EventsTests(MdmServerFixture server)
{
    /// <summary>
    /// Unbounded, so a handler's WriteAsync completes at once and never waits on the reader.
    /// </summary>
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
                // Events of other records are read and thrown away, so a later Next cannot see
                // them.
                if (item.Id == id) return item.Kind;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The connection starts in the background: saves new records until one's event arrives, or
    /// null when none does.
    /// </summary>
    private async Task<Person?> FirstCreated(IMdmRegistry<Person> registry)
    {
        // 40 attempts of up to 250 ms each give the connection about 10 seconds to come up.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            var probe = new Person(Guid.NewGuid(), "Ann");
            await registry.CreateOrUpdate(probe, default);
            if (await Next(probe.Id, TimeSpan.FromMilliseconds(250)) == "created Ann")
                return probe;
        }
        return null;
    }

    [Fact]
    public async Task Created_updated_and_deleted_reach_a_subscriber_until_it_unsubscribes()
    {
        // A type name of its own per run keeps this registry apart from the records other tests
        // save on the shared server.
        using var provider = server.Join("person-" + Guid.NewGuid());
        var registry = provider.GetRequiredService<IMdmClient>().GetRegistry<Person>();
        var subscription = registry.SubscribeOnEvents(new MdmEventsHandler<Person>(
            (entity, _) => _events.Writer.WriteAsync(("created " + entity.ActualVersion.Model.Name, entity.Id)).AsTask(),
            (entity, _) => _events.Writer.WriteAsync(("updated " + entity.ActualVersion.Model.Name, entity.Id)).AsTask(),
            (id, _) => _events.Writer.WriteAsync(("deleted", id)).AsTask()));

        var person = await FirstCreated(registry);
        Assert.NotNull(person);

        await registry.CreateOrUpdate(person with { Name = "Anna" }, default);
        Assert.Equal("updated Anna", await Next(person.Id, TimeSpan.FromSeconds(10)));
        await registry.Delete(person.Id, default);
        Assert.Equal("deleted", await Next(person.Id, TimeSpan.FromSeconds(10)));

        subscription.Dispose();
        var late = new Person(Guid.NewGuid(), "Bob");
        await registry.CreateOrUpdate(late, default);
        // After Dispose, no event for the new record may arrive within one second.
        Assert.Null(await Next(late.Id, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task A_later_subscriber_starts_the_connection_when_the_first_could_not()
    {
        // Port 0 makes the system pick a free port. The listener is stopped at once, so nothing
        // listens there until the app is started on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var host = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        using var provider = Mdm.Join(services => services.AddMdmClient("test", options => options
            .UseWebServer(host, MdmServerFixture.Route)
            .AddEntityType<Uri>("uri", _ => Guid.Empty)
            .AddEntityType<Person>("person-" + Guid.NewGuid(), x => x.Id)));
        var client = provider.GetRequiredService<IMdmClient>();

        // Nothing listens yet, so the first subscription's connection fails to start.
        using var first = client.GetRegistry<Uri>().SubscribeOnEvents(new MdmEventsHandler<Uri>());
        // Gives the first connection time to fail its start before a server exists.
        await Task.Delay(TimeSpan.FromSeconds(1));
        await using var app = MdmServer.MdmServerApp.Build(["--urls", host]);
        await app.StartAsync();

        var registry = client.GetRegistry<Person>();
        using var second = registry.SubscribeOnEvents(new MdmEventsHandler<Person>(
            (entity, _) => _events.Writer.WriteAsync(("created " + entity.ActualVersion.Model.Name, entity.Id)).AsTask()));
        // A created event can arrive only if the second subscription started the connection.
        Assert.NotNull(await FirstCreated(registry));
    }
}
