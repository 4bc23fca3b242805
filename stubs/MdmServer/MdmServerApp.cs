// Stands in for the MDM server, which can't be had: a small replacement written from what the
// Cyriren.Mdm client sends and reads. Records, their versions and module drafts live in memory
// for the life of the process. Compiling a module's client part is what this stand-in can't do:
// a loaded module comes with no assembly, not invalid and with no errors.
using Microsoft.AspNetCore.SignalR;

namespace MdmServer;

public static class MdmServerApp
{
    /// <summary>
    /// Builds the app; it listens where --urls says, under the route of the Route setting.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<MdmStore>();
        var app = builder.Build();

        var route = "/" + (app.Configuration["Route"] ?? "api/mdm").Trim('/');
        app.MapHub<MdmHub>(route);
        var api = app.MapGroup(route);

        api.MapPost("/save", async (SaveRequest request, HttpContext http, MdmStore store, IHubContext<MdmHub> hub) =>
        {
            var (entity, created) = store.Save(request, http.Request.Headers["ApplicationName"].FirstOrDefault());
            await SendEntityEvent(hub, entity.Id, request.ModelType, created ? "Created" : "Updated");
            return new { entity };
        });
        api.MapPost("/get", (EntityRequest request, MdmStore store) =>
        {
            var entity = store.Get(request.EntityType, request.EntityId);
            return new { entity, matchedVersion = entity?.Version };
        });
        api.MapPost("/all", (EntityRequest request, MdmStore store) =>
            new { entities = store.Search(request.EntityType, "", int.MaxValue) });
        api.MapPost("/search/simple", (SearchRequest request, MdmStore store) =>
            new { entities = store.Search(request.EntityType, request.Query ?? "", request.Count) });
        api.MapPost("/delete", async (EntityRequest request, HttpContext http, MdmStore store, IHubContext<MdmHub> hub) =>
        {
            var versionId = store.Delete(request.EntityType, request.EntityId, http.Request.Headers["ApplicationName"].FirstOrDefault());
            if (versionId != null)
                await SendEntityEvent(hub, request.EntityId, request.EntityType, "Deleted");
            return new { versionId };
        });

        api.MapPost("/modules/draft", (ModuleRequest request, MdmStore store) => store.SaveDraft(request.ModuleBundleId, request.ModuleJson ?? ""));
        api.MapPost("/modules/publish", (ModuleRequest request, MdmStore store) => store.Publish(request.ModuleBundleId));
        api.MapPost("/modules/load", (MdmStore store) => new { modules = store.LoadModules() });

        return app;
    }

    private static Task SendEntityEvent(IHubContext<MdmHub> hub, Guid entityId, string entityType, string eventType) =>
        hub.Clients.All.SendAsync("EntityEvent", new { entityId, entityType, eventType });
}

/// <summary>
/// The hub that clients connect to for record events; it takes no calls of its own.
/// </summary>
public class MdmHub : Hub;

internal record SaveRequest(Guid ModelId, string ModelType, string ModelJson);

internal record EntityRequest(string EntityType, Guid EntityId);

internal record SearchRequest(string EntityType, string? Query, int Count);

internal record ModuleRequest(string ModuleBundleId, string? ModuleJson);
