using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Cyriren.Mdm.Tests;

/// <summary>
/// The stand-in MDM server, started in-process on a free loopback port.
/// </summary>
public sealed class MdmServerFixture : IAsyncLifetime
{
    public const string Route = "api/mdm";

    private WebApplication _app = null!;

    public string Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = MdmServer.MdmServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Host = _app.Urls.Single();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// A client of this server that knows Person under a type name of its own.
    /// </summary>
    public ServiceProvider Join(string typeName) => Mdm.Join(services => services.AddMdmClient("test", options => options
        .UseWebServer(Host, Route)
        .AddEntityType<Person>(typeName, x => x.Id)));
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<MdmServerFixture>;
