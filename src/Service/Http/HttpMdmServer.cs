/*
 * Implements the MDM server operations over HTTP and relays server events to in-process
 * subscribers. Each data operation is a POST to a fixed sub-address through BaseHttpService. The
 * constructor builds the hub address for the event connection from the client's base address and
 * the trimmed route. MdmEventsHandler owns that connection and passes itself in as the receiver of
 * incoming events. It keeps a list of subscription tokens and guards dispatch, adding, removing
 * and disposal with one semaphore. Disposing a token removes it, and removing the last token stops
 * the connection.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyriren.Mdm.Events;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Service.Http;

internal class HttpMdmServer : BaseHttpService, IMdmServer
{
	public HttpMdmServer(
		IServiceProvider serviceProvider, 
		Modules.IMdmServerModules modules, 
		IOptions<MdmClientOptions> options,
		ILogger<HttpMdmServer> logger)
		: base(serviceProvider, options, logger)
	{
		Modules = modules;
		// This client is created only to read its BaseAddress. When BaseAddress is null, the hub
		// address is just the trimmed route.
		var client = CreateHttpClient();

		var route = Route;
		if (route.EndsWith('/'))
		{
			route = route[..^1];
		}

		var hubAddress = client.BaseAddress?.ToString() + route;

		// Only entity events reach subscribers; module events are dropped in HandleModuleEvent.
		_mdmEventsHandler = new MdmEventsHandler(hubAddress, ApplicationName, options.Value.AccessTokenProvider, logger);
	}

	public Modules.IMdmServerModules Modules { get; }

	public async Task<GetModelResponse> Get(GetModelRequest request, CancellationToken cancellation)
	{
		return await PostAsync<GetModelResponse>("get", request, cancellation: cancellation);
	}

	public async Task<LoadAllModelsResponse> All(LoadAllModelsRequest request, CancellationToken cancellation)
	{
		return await PostAsync<LoadAllModelsResponse>("all", request, cancellation: cancellation);
	}

	public async Task<SearchModelsResponse> Search(SearchModelsRequest request, CancellationToken cancellation)
	{
		// Search goes to the "search/simple" sub-address, not "search".
		return await PostAsync<SearchModelsResponse>("search/simple", request, cancellation: cancellation);
	}

	public async Task<SaveModelResponse> Save(SaveModelRequest request, CancellationToken cancellation)
	{
		return await PostAsync<SaveModelResponse>("save", request, cancellation: cancellation);
	}

	public async Task<DeleteModelResponse> Delete(DeleteModelRequest request, CancellationToken cancellation)
	{
		return await PostAsync<DeleteModelResponse>("delete", request, cancellation: cancellation);
	}

	private readonly MdmEventsHandler _mdmEventsHandler;
	public IDisposable SubscribeOnEvents(IMdmEventsHandler subscriber)
	{
		return _mdmEventsHandler.SubscribeOnEvents(subscriber);
	}

	/// <summary>
	/// Fans one live connection out to every subscriber. The connection starts with the first
	/// subscription, or a later one while it is not running, and stops when the last is removed.
	/// </summary>
	private class MdmEventsHandler : IMdmEventsHandler, IDisposable
	{
		private readonly SignalrMdmEventsHandler _signalrHandler;
		private readonly ILogger _logger;

		private bool _disposed;

		public MdmEventsHandler(string hubAddress, string applicationName, Func<Task<string>> accessTokenProvider, ILogger logger)
		{
			// The handler receives this instance, so incoming events arrive at HandleEntityEvent
			// below.
			_signalrHandler = new SignalrMdmEventsHandler(hubAddress, applicationName, this, accessTokenProvider, logger);
			_logger = logger;
		}

		/// <summary>
		/// A disposed token stays in the list until RemoveSubscription gets the semaphore, so
		/// dispatch checks Disposed.
		/// </summary>
		private readonly List<SubscriptionToken> _subscriptions = new();
		/// <summary>
		/// A single permit means dispatch, adding, removing and disposal never overlap. A slow
		/// subscriber therefore delays subscription changes.
		/// </summary>
		private SemaphoreSlim _semaphore = new SemaphoreSlim(1);

		/// <summary>
		/// Subscribers are awaited one at a time in subscription order. An exception from one is
		/// logged, and the others still receive the message.
		/// </summary>
		public async Task HandleEntityEvent(EntityEventMessage message)
		{
			await _semaphore.WaitAsync();
			try
			{
				foreach (var sub in _subscriptions)
				{
					if (!sub.Disposed)
					{
						try
						{
							await sub.Subscriber.HandleEntityEvent(message);
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Error while handle event message");
						}
					}
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		/// <summary>
		/// Completes at once without passing the message to any subscriber.
		/// </summary>
		public Task HandleModuleEvent(ModuleEventMessage message)
		{
			return Task.CompletedTask;
		}

		public IDisposable SubscribeOnEvents(IMdmEventsHandler subscriber)
		{
			var token = new SubscriptionToken(subscriber, this);
			// Not awaited, so the token can be returned before it is in the list or the connection
			// has started.
			SubscribeOnEvents(token);
			return token;
		}

		private async Task SubscribeOnEvents(SubscriptionToken token)
		{
			await _semaphore.WaitAsync();
			try
			{
				_subscriptions.Add(token);

				// The first subscription starts the connection, and later ones share it; a later one
				// starts it again when it is not running, as after a failed start.
				if (_subscriptions.Count > 1 && _signalrHandler.Running)
				{
					return;
				}

				await _signalrHandler.Start();
			}
			finally
			{
				_semaphore.Release();
			}
		}

		private async Task RemoveSubscription(SubscriptionToken token)
		{
			await _semaphore.WaitAsync();
			try
			{
				// Remove matches tokens by reference, because the token is a class without its own
				// equality.
				_subscriptions.Remove(token);

				if (_subscriptions.Count == 0)
				{
					_signalrHandler.Stop();
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public void Dispose()
		{
			// The flag is set before any work, so a repeated Dispose returns at once.
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			DisposeAsync().Wait();

			// Waiting for and then releasing the permit lets any holder finish before the
			// semaphore is disposed.
			_semaphore.Wait();
			_semaphore.Release();
			_semaphore.Dispose();
		}

		private async Task DisposeAsync()
		{
			await _semaphore.WaitAsync();
			try
			{
				foreach (var item in _subscriptions)
				{
					// Each token marks itself disposed, so dispatch skips it, and it asks
					// RemoveSubscription to drop it.
					item.Dispose();
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		/// <summary>
		/// Serves both as the handle given to the subscriber and as the list entry used for
		/// dispatch and removal.
		/// </summary>
		private class SubscriptionToken : IDisposable
		{
			private readonly MdmEventsHandler _owner;
			private bool _disposed;

			public SubscriptionToken(IMdmEventsHandler subscriber, MdmEventsHandler owner)
			{
				_owner = owner;
				Subscriber = subscriber;
			}

			public IMdmEventsHandler Subscriber { get; }
			public bool Disposed => _disposed;

			public void Dispose()
			{
				// Repeated calls do nothing, so a token asks for its removal at most once.
				if (_disposed)
				{
					return;
				}

				_disposed = true;
				_owner.RemoveSubscription(this);
			}
		}
	}
}
