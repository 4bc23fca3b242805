// Part of the stand-in for the MDM server (see MdmServerApp): its in-memory records and modules.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MdmServer;

internal record ModelVersion(Guid Id, string? ModelJson, DateTime Created, string? CreatorLogin, string? SourceApplication)
{
    [JsonIgnore]
    public bool Deleting => ModelJson == null;
}

internal record Entity(Guid Id, DateTime Created, ModelVersion Version);

internal class MdmStore
{
    private readonly object _sync = new();
    private readonly Dictionary<(string Type, Guid Id), (DateTime Created, List<ModelVersion> Versions)> _records = new();
    private readonly Dictionary<string, string> _drafts = new();
    private readonly Dictionary<string, string> _published = new();

    /// <summary>
    /// Adds a version and makes it actual; created tells that the record was not live before.
    /// </summary>
    public (Entity Entity, bool Created) Save(SaveRequest request, string? application)
    {
        lock (_sync)
        {
            var live = Get(request.ModelType, request.ModelId) != null;
            AddVersion(request.ModelType, request.ModelId, request.ModelJson, application);
            return (Get(request.ModelType, request.ModelId)!, !live);
        }
    }

    /// <summary>
    /// The record with its actual version, or null when it is unknown or deleted.
    /// </summary>
    public Entity? Get(string type, Guid id)
    {
        lock (_sync)
        {
            if (!_records.TryGetValue((type, id), out var record) || record.Versions[^1].Deleting)
                return null;
            return new Entity(id, record.Created, record.Versions[^1]);
        }
    }

    public List<Entity> Search(string type, string query, int count)
    {
        lock (_sync)
        {
            return _records.Keys
                .Where(key => key.Type == type)
                .Select(key => Get(key.Type, key.Id))
                .Where(entity => entity != null && entity.Version.ModelJson!.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(count)
                .ToList()!;
        }
    }

    /// <summary>
    /// Adds a deleting version and makes it actual; null when there is no live record.
    /// </summary>
    public Guid? Delete(string type, Guid id, string? application)
    {
        lock (_sync)
        {
            return Get(type, id) == null ? null : AddVersion(type, id, null, application).Id;
        }
    }

    private ModelVersion AddVersion(string type, Guid id, string? modelJson, string? application)
    {
        var now = DateTime.UtcNow;
        if (!_records.TryGetValue((type, id), out var record))
            _records[(type, id)] = record = (now, []);
        var version = new ModelVersion(Guid.NewGuid(), modelJson, now, null, application);
        record.Versions.Add(version);
        return version;
    }

    public object SaveDraft(string bundleId, string moduleJson)
    {
        try
        {
            JsonDocument.Parse(moduleJson).Dispose();
        }
        catch (JsonException ex)
        {
            return new { isSuccess = false, errorMessage = $"Module '{bundleId}' is not JSON: {ex.Message}" };
        }

        lock (_sync)
            _drafts[bundleId] = moduleJson;
        return new { isSuccess = true };
    }

    public object Publish(string bundleId)
    {
        lock (_sync)
        {
            if (!_drafts.TryGetValue(bundleId, out var draft))
                return new { isSuccess = false, errorMessage = $"Module '{bundleId}' has no draft" };
            _published[bundleId] = draft;
            return new { isSuccess = true };
        }
    }

    public List<object> LoadModules()
    {
        lock (_sync)
        {
            return _published.Select(item => (object)new
            {
                id = item.Key,
                name = ReadName(item.Value) ?? item.Key,
                runtime = new { assembly = (byte[]?)null, invalid = false, errors = Array.Empty<string>() },
            }).ToList();
        }
    }

    private static string? ReadName(string moduleJson)
    {
        using var document = JsonDocument.Parse(moduleJson);
        return document.RootElement.ValueKind == JsonValueKind.Object
               && document.RootElement.TryGetProperty("name", out var name)
               && name.ValueKind == JsonValueKind.String
            ? name.GetString()
            : null;
    }
}
