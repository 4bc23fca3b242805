using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cyriren.Mdm.Events;
using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Service.Http;

/// <summary>
/// SignalR connection to the server's hub. Entity event messages arrive under "EntityEvent" and
/// module event messages under "ModuleEvent"; both are passed to the handler.
/// </summary>
internal class SignalrMdmEventsHandler
{
	private readonly HubConnection _connection;
	private readonly ILogger _logger;

	public SignalrMdmEventsHandler(
		string hubAddress,
		string applicationName,
		IMdmEventsHandler handler,
		Func<Task<string>> accessTokenProvider,
		ILogger logger)
	{
		_logger = logger;
		_connection = new HubConnectionBuilder()
			.WithUrl(hubAddress, options =>
			{
				options.Headers.Add("ApplicationName", applicationName);
				// Without a provider the connection is made without a token.
				if (accessTokenProvider != null)
				{
					options.AccessTokenProvider = async () => await accessTokenProvider();
				}
			})
			.AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
			.WithAutomaticReconnect()
			.Build();

		_connection.On<EntityEventMessage>("EntityEvent", handler.HandleEntityEvent);
		_connection.On<ModuleEventMessage>("ModuleEvent", handler.HandleModuleEvent);
	}

	/// <summary>
	/// False before a start, after a stop or a failed start, and once reconnecting gives up.
	/// </summary>
	public bool Running => _connection.State != HubConnectionState.Disconnected;

	public async Task Start()
	{
		try
		{
			await _connection.StartAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Не удалось подключиться к событиям сервера mdm");
		}
	}

	/// <summary>
	/// Does not wait for the connection to close, since a message being handled may be waiting
	/// for the caller.
	/// </summary>
	public void Stop()
	{
		_connection.StopAsync().ContinueWith(
			task => _logger.LogError(task.Exception, "Ошибка при отключении от событий сервера mdm"),
			TaskContinuationOptions.OnlyOnFaulted);
	}
}
