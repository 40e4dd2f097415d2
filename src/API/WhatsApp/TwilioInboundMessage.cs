namespace API.WhatsApp;

/// <summary>
/// Represents an inbound WhatsApp message delivered by Twilio.
/// When Twilio POSTs to /api/whatsapp/webhook, the body arrives as
/// application/x-www-form-urlencoded, so properties bind automatically
/// thanks to [FromForm].
/// </summary>
public sealed class TwilioInboundMessage
{
	/// <summary>Sender's WhatsApp number, prefixed with "whatsapp:"</summary>
	public string? From { get; set; }

	/// <summary>Recipient — your Twilio WhatsApp number</summary>
	public string? To { get; set; }

	/// <summary>Text content of the message</summary>
	public string? Body { get; set; }

	/// <summary>Twilio message SID (unique ID)</summary>
	public string? MessageSid { get; set; }

	/// <summary>Number of media attachments (0 for text-only)</summary>
	public int NumMedia { get; set; }
}
