using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace API.Tests;

/// <summary>
/// Answers the API's calls to Twilio, OpenAI and Anthropic in-process: a new SID for each
/// message, and an LLM answer that repeats the prompt it was given.
/// </summary>
public class FakeExternalServices : HttpMessageHandler
{
    /// <summary>
    /// The body is read as text when sent, so tests can inspect it afterwards.
    /// </summary>
    public ConcurrentQueue<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
    public bool Down { get; set; }
    public string? LastSid { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Acts like an unreachable service: it throws, and the request is not recorded.
        if (Down) throw new HttpRequestException("Connection refused");
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Enqueue((request, body));

        // Routed by host, and any host that is not twilio.test or openai.test is answered as
        // Claude. The LLM replies echo the prompt so tests can see what was sent.
        object reply = request.RequestUri!.Host switch
        {
            "twilio.test" => new { sid = LastSid = $"SM{Guid.NewGuid():N}" },
            "openai.test" => new { output = new[] { new { type = "message", content = new[] { new { type = "output_text", text = "openai: " + JsonDocument.Parse(body).RootElement.GetProperty("input").GetString() } } } } },
            _ => new { content = new[] { new { type = "text", text = "claude: " + JsonDocument.Parse(body).RootElement.GetProperty("messages")[0].GetProperty("content").GetString() } } }
        };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(reply) };
    }
}

public static class WhatsAppHosts
{
    /// <summary>
    /// One host per provider. A later call with the same provider returns the first host, whatever
    /// factory is passed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WebApplicationFactory<Program>> Hosts = new();
    /// <summary>
    /// Shared by every host, so Down and Requests carry over between tests unless reset.
    /// </summary>
    public static readonly FakeExternalServices Fake = new();

    /// <summary>The program with WhatsApp enabled and its outside services answered by <see cref="Fake"/>.</summary>
    public static WebApplicationFactory<Program> WhatsAppHost(this ApiFactory factory, string provider = "OpenAI") =>
        Hosts.GetOrAdd(provider, _ => factory.WithWebHostBuilder(builder =>
        {
            // The API URLs point at .test hosts, which only the fake answers.
            foreach (var (key, value) in new Dictionary<string, string>
            {
                ["Twilio:EnableWhatsApp"] = "true",
                ["Twilio:AccountSid"] = "ACtest123",
                ["Twilio:AuthToken"] = "twilio-secret",
                ["Twilio:WhatsAppFromNumber"] = "+15550009999",
                ["Twilio:LoginNotificationContentSid"] = "HXlogin",
                ["Twilio:ApiBaseUrl"] = "http://twilio.test",
                ["OpenAI:ApiKey"] = "openai-key",
                ["OpenAI:ApiUrl"] = "http://openai.test/v1/responses",
                ["Claude:ApiKey"] = "claude-key",
                ["Claude:ApiUrl"] = "http://claude.test/v1/messages",
                ["WebApp:BaseUrl"] = "https://app.test",
                ["WhatsAppAI:Provider"] = provider
            })
                builder.UseSetting(key, value);
            // Every client made through IHttpClientFactory goes to the fake, so nothing reaches
            // the network.
            builder.ConfigureTestServices(services =>
                services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Fake)));
        }));
}
