/*
 * Sends POST requests to the MDM server and turns the JSON replies into typed results. Each call
 * builds a new HttpClient through the options' factory and joins the configured route and an
 * address into the request URI. It adds the ApplicationName header and any caller headers, and
 * serializes the request to a JSON body. Only an OK status with a non-null body counts as success.
 * Every other outcome is logged and thrown. Subclasses share one set of JSON options, which
 * compares property names case-insensitively and treats enums as strings.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Service.Http;

internal abstract class BaseHttpService
{
	/// <summary>
	/// Reads options.Value each time it runs, so every client is built from the options'
	/// CreateHttpClient using the service provider passed to the constructor.
	/// </summary>
	private readonly Func<HttpClient> _createHttpClient;
	private readonly JsonSerializerOptions _jsonOptions;
	private readonly ILogger _logger;

	protected string ApplicationName { get; }
	protected string Route { get; }

	protected BaseHttpService(
		IServiceProvider serviceProvider, 
		IOptions<MdmClientOptions> options,
		ILogger logger)
	{
		ApplicationName = options.Value.ApplicationName;
		_createHttpClient = () => options.Value.CreateHttpClient(serviceProvider);
		Route = options.Value.MdmRoute;
		_logger = logger;

		// The same options are used to write requests and read replies. Read-only properties are
		// left out of request bodies, and reply property names match regardless of casing.
		_jsonOptions = new JsonSerializerOptions
		{
			IgnoreReadOnlyProperties = true,
			PropertyNameCaseInsensitive = true
		};

		// Enums are written and read as their names, not their numbers.
		_jsonOptions.Converters.Add(new JsonStringEnumConverter());
	}

	protected HttpClient CreateHttpClient()
	{
		return _createHttpClient();
	}

	protected async Task<TResponse> PostAsync<TResponse>(string address, object request, IDictionary<string, string>? headers = null, CancellationToken cancellation = default)
	{
		var client = CreateHttpClient();

		// One trailing slash is trimmed so the join below does not double it: route "api/mdm/" and
		// address "get" give "api/mdm/get".
		var route = Route;
		if (route.EndsWith('/'))
		{
			route = route[..^1];
		}

		var message = new HttpRequestMessage(HttpMethod.Post, $"{route}/{address}");
		// Every request carries the application name, and caller headers are added after it.
		message.Headers.Add("ApplicationName", ApplicationName);

		if (headers != null)
		{
			foreach (var item in headers)
			{
				message.Headers.Add(item.Key, item.Value);
			}
		}

		// A null request sends no body at all.
		if (request != null)
		{
			var stringRequest = JsonSerializer.Serialize(request, _jsonOptions);
			message.Content = new StringContent(stringRequest, Encoding.UTF8, "application/json");
		}

		using var response = await client.SendAsync(message, cancellation);

		// Only 200 counts as success, so any other code, including other 2xx codes, logs the
		// status and body and then throws.
		if (response.StatusCode != System.Net.HttpStatusCode.OK)
		{
			var code = response.StatusCode;
			var errorContent = await response.Content.ReadAsStringAsync();
			_logger.LogError("Ошибка получения данных с сервера mdm {statusCode}. {errorContent}", code, errorContent);
			throw new Exception("Ошибка получения данных с сервера mdm");
		}

		var responseContent = await response.Content.ReadAsStringAsync();

		var result = JsonSerializer.Deserialize<TResponse>(responseContent, _jsonOptions);

		// A reply that deserializes to null, such as a body of "null", throws instead of returning
		// null to the caller.
		if (result == null)
		{
			_logger.LogError("Ошибка при попытке десериализации результатов запроса");
			throw new Exception("Ошибка при попытке десериализации результатов запроса");
		}

		return result;
	}
}
