/*
 * Holds the client settings: server host and route, the HTTP client factory, the type
 * registrations read by the options-based resolver, and the JSON settings the client uses for
 * models.
 */
namespace Cyriren.Mdm;

using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public class MdmClientOptions
{
    internal Dictionary<Type, EntityType> EntityTypesResolver { get; } = new();

    public string? ApplicationName { get; set; }
    
    public string? Host { get; set; }
    public string? MdmRoute { get; set; }
    internal Func<IServiceProvider, HttpClient> CreateHttpClient { get; set; }
    
    internal Func<Task<string>> AccessTokenProvider { get; set; }
    
    /// <summary>
    /// Read-only properties are skipped when writing, and property names match case-insensitively
    /// when reading. Basic Latin and Cyrillic characters are written unescaped.
    /// </summary>
    internal JsonSerializerOptions JsonOptions { get; } = new()
    {
        IgnoreReadOnlyProperties = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
        WriteIndented = true
    };

    public MdmClientOptions()
    {
        CreateHttpClient = DefaultCreateHttpClient;
        // Enums are written and read as their names instead of numbers.
        JsonOptions.Converters.Add(item: new JsonStringEnumConverter());
    }

    internal HttpClient DefaultCreateHttpClient(IServiceProvider serviceProvider)
    {
        var mdmClientOptions = serviceProvider.GetRequiredService<IOptions<MdmClientOptions>>();
        
        var httpClient = new HttpClient();
        // BaseAddress is set only for a non-empty host, which must be an absolute URI or the Uri
        // constructor throws.
        if (!string.IsNullOrEmpty(mdmClientOptions.Value?.Host))
            httpClient.BaseAddress = new Uri(uriString: mdmClientOptions.Value.Host);

        return httpClient;
    }
}
