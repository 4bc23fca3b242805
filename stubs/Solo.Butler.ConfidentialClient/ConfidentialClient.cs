// A plain stand-in for the sign-in client Solo.Butler.ConfidentialClient, which no package registry
// serves. It signs in nowhere: each client name gets a random token of its own, made on first use,
// and that token goes on each request of the HTTP client as a bearer token.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Solo.Butler.ConfidentialClient;

public interface IClientCredentialsTokenProvider
{
    Task<string> GetAsync(string clientName, CancellationToken cancellationToken);
}

public static class ButlerHttpClientBuilderExtensions
{
    public static IHttpClientBuilder AddButlerClientCredentials(this IHttpClientBuilder builder, string clientName)
    {
        builder.Services.TryAddSingleton<IClientCredentialsTokenProvider, ClientCredentialsTokenProvider>();
        builder.AddHttpMessageHandler(provider =>
            new BearerTokenHandler(provider.GetRequiredService<IClientCredentialsTokenProvider>(), clientName));
        return builder;
    }

    private class ClientCredentialsTokenProvider : IClientCredentialsTokenProvider
    {
        private readonly ConcurrentDictionary<string, string> _tokens = new();

        public Task<string> GetAsync(string clientName, CancellationToken cancellationToken) =>
            Task.FromResult(_tokens.GetOrAdd(clientName, _ => Guid.NewGuid().ToString("N")));
    }

    private class BearerTokenHandler(IClientCredentialsTokenProvider tokens, string clientName) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await tokens.GetAsync(clientName, cancellationToken));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
