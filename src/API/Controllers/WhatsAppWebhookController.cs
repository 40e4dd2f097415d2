/*
 * Receives Twilio's form-posted inbound WhatsApp messages, hands the sender and body to the
 * message processor, and answers in the same HTTP response with a TwiML document holding the
 * reply. Inside the webhook action, a missing sender or a processor exception is turned into
 * fallback reply text rather than an error status. When EnableWhatsApp is off, an empty Response
 * element is returned, so no reply goes out. A separate role-restricted send endpoint pushes
 * outbound messages through the sender. The ping endpoint shows whether each Twilio setting is
 * filled in without revealing any value.
 */
using API.Services;
using API.WhatsApp;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Text;

namespace API.Controllers;

/// <summary>
/// Public Twilio webhook — no JWT; only sending needs an admin or instructor login.
/// </summary>
[Route("api/whatsapp")]
[ApiController]
public class WhatsAppWebhookController : ControllerBase
{
    private readonly IWhatsAppMessageProcessor _processor;
    private readonly IWhatsAppSender           _sender;
    private readonly TwilioOptions             _options;
    private readonly ILogger<WhatsAppWebhookController> _logger;

    public WhatsAppWebhookController(
        IWhatsAppMessageProcessor processor,
        IWhatsAppSender sender,
        IOptions<TwilioOptions> options,
        ILogger<WhatsAppWebhookController> logger)
    {
        _processor = processor;
        _sender    = sender;
        // IOptions yields a value fixed when first resolved, so later configuration edits are not
        // seen by this controller.
        _options   = options.Value;
        _logger    = logger;
    }

    // ── GET /api/whatsapp/ping ───────────────────────────────────────────────
    /// <summary>
    /// Quick sanity-check: confirms the route is mapped and Twilio settings are loaded.
    /// </summary>
    [HttpGet("ping")]
    public IActionResult Ping()
    {
        // webhookUrl is rebuilt from the scheme and host of the incoming request, so it reflects
        // what this server saw, which behind a proxy may differ from the public address Twilio
        // calls.
        return Ok(new
        {
            status    = "Webhook endpoint is reachable",
            webhookUrl = $"{Request.Scheme}://{Request.Host}/api/whatsapp/webhook",
            twilio    = new
            {
                accountSid  = MaskIfSet(_options.AccountSid),
                authToken   = MaskIfSet(_options.AuthToken),
                whatsAppFrom = MaskIfSet(_options.WhatsAppFromNumber),
                contentSid   = MaskIfSet(_options.LoginNotificationContentSid),
                enableWhatsApp = _options.EnableWhatsApp
            }
        });
    }

    // ── POST /api/whatsapp/webhook ───────────────────────────────────────────
    [HttpPost("webhook")]
    public async Task<IActionResult> Webhook([FromForm] TwilioInboundMessage message)
    {
        // ── Log every field Twilio sent ──────────────────────────────────────
        var allFields = Request.HasFormContentType
            ? Request.Form.Keys.Select(k => $"{k}={Request.Form[k]}").ToList()
            : ["(no form body)"];

        // AllFields lists every form key with its value, so fields that do not bind to
        // TwilioInboundMessage still appear in the log.
        _logger.LogInformation(
            "Twilio webhook hit — From: {From} | To: {To} | SID: {Sid} | Body: {Body} | AllFields: [{Fields}]",
            message.From, message.To, message.MessageSid, message.Body,
            string.Join(", ", allFields));

        // ── Validate required fields before touching business logic ───────────
        string reply;
        try
        {
            // An empty From skips the processor entirely, because no reply can be tied to a
            // sender; the caller still receives a TwiML reply.
            if (string.IsNullOrWhiteSpace(message.From))
            {
                _logger.LogWarning("Webhook received with empty 'From' — possible misconfiguration.");
                reply = "Message received but sender number was missing.";
            }
            else
            {
                // A null Body is passed as an empty string, so the processor never receives null.
                reply = await _processor.ProcessAsync(
                    from: message.From,
                    body: message.Body ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and replaced with a generic reply, so Twilio gets a normal
            // XML response instead of an error status.
            _logger.LogError(ex, "Unhandled exception processing WhatsApp message from {From}", message.From);
            reply = "Sorry, something went wrong processing your message. Please try again.";
        }

        _logger.LogInformation("Returning TwiML reply: {Reply}", reply);

        // ── Twilio reply disabled: log reply without sending via Twilio ──────
        if (!_options.EnableWhatsApp)
        {
            _logger.LogInformation("WhatsApp responses are disabled — suppressing reply to {From}", message.From);
            _logger.LogInformation("Reply content that would have been sent: {Reply}", reply);
            // An empty Response element tells Twilio to send nothing; the processor has already
            // run by this point, so any side effects it has still happen.
            return Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response></Response>", "text/xml", Encoding.UTF8);
        }

        // BuildTwiml escapes the reply text before placing it inside the Message element.
        return Content(BuildTwiml(reply), "text/xml", Encoding.UTF8);
    }

    // ── POST /api/whatsapp/send ──────────────────────────────────────────────
    [HttpPost("send")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<IActionResult> SendMessage([FromBody] SendWhatsAppRequest request)
    {
        // Both fields are checked before any send, and whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(request.To))
            return BadRequest(new { error = "'to' is required." });

        if (string.IsNullOrWhiteSpace(request.Body))
            return BadRequest(new { error = "'body' is required." });

        try
        {
            // The status "queued" in the response is a fixed value set here and is not read back
            // from the provider; only the SID comes from the sender.
            var sid = await _sender.SendAsync(request.To, request.Body);
            _logger.LogInformation("Outbound WhatsApp sent to {To}. SID: {Sid}", request.To, sid);
            return Ok(new { sid, to = request.To, status = "queued" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send WhatsApp message to {To}", request.To);
            // Unlike the other error bodies in this controller, this one includes the exception
            // message as detail.
            return StatusCode(500, new { error = "Failed to send message.", detail = ex.Message });
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static string BuildTwiml(string text)
    {
        // Minimal XML-safe encoding for the reply body
        var safe = text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");

        // Because & is replaced first, the entities added by the later replacements are not
        // escaped again: "a<b" becomes "a&lt;b", not "a&amp;lt;b". Apostrophes are left as they
        // are, which is valid inside element text.
        return $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response><Message>{safe}</Message></Response>";
    }

    // Reports only whether a setting is configured, never its value — useful for diagnostics
    internal static string MaskIfSet(string? value)
        => string.IsNullOrWhiteSpace(value) || value.StartsWith("YOUR_")
            ? "⚠ NOT SET"
            : "✔ set";
}
