/*
 * Sends WhatsApp messages as form posts to the Twilio Messages endpoint. Both public methods build
 * a field dictionary, free text as Body or a template as ContentSid plus JSON variables, and hand
 * it to one private method. That method adds the addresses and Basic credentials, posts the form
 * and returns the message sid from the reply. A failed status is logged with the reply body and
 * thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace API.WhatsApp;

/// <summary>
/// Sends WhatsApp messages through Twilio's Messages REST API.
/// </summary>
public sealed class TwilioWhatsAppSender : IWhatsAppSender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TwilioOptions _options;
    private readonly ILogger<TwilioWhatsAppSender> _logger;

    public TwilioWhatsAppSender(
        IHttpClientFactory httpClientFactory,
        IOptions<TwilioOptions> options,
        ILogger<TwilioWhatsAppSender> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    public Task<string> SendAsync(string to, string body) =>
        PostMessageAsync(to, new() { ["Body"] = body });

    /// <summary>
    /// The variables travel as one JSON string field; a dictionary with key 1 and value abc becomes
    /// {"1":"abc"}.
    /// </summary>
    public Task<string> SendTemplateAsync(string to, string contentSid, Dictionary<string, string> variables) =>
        PostMessageAsync(to, new()
        {
            ["ContentSid"] = contentSid,
            ["ContentVariables"] = JsonSerializer.Serialize(variables)
        });

    private async Task<string> PostMessageAsync(string to, Dictionary<string, string> fields)
    {
        // The passed dictionary is changed in place; both callers hand in a new one.
        fields["To"] = WithWhatsAppPrefix(to);
        fields["From"] = WithWhatsAppPrefix(_options.WhatsAppFromNumber);

        var url = $"{_options.ApiBaseUrl.TrimEnd('/')}/2010-04-01/Accounts/{_options.AccountSid}/Messages.json";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_options.AccountSid}:{_options.AuthToken}")));

        var response = await _httpClientFactory.CreateClient().SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Twilio error: {Status} — {Error}", response.StatusCode, responseBody);
            // The exception carries only the status; the body goes to the log.
            throw new HttpRequestException($"Twilio API returned {response.StatusCode}");
        }

        using var doc = JsonDocument.Parse(responseBody);
        // GetProperty throws if the reply has no sid; a JSON null sid gives an empty string.
        return doc.RootElement.GetProperty("sid").GetString() ?? string.Empty;
    }

    private static string WithWhatsAppPrefix(string number) =>
        number.StartsWith("whatsapp:", StringComparison.OrdinalIgnoreCase) ? number : $"whatsapp:{number}";
}
