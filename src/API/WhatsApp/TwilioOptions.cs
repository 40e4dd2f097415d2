/*
 * Settings bound from the Twilio section for the WhatsApp sender: account credentials, the sending
 * number and the API base address.
 */
namespace API.WhatsApp;

public sealed class TwilioOptions
{
    public const string SectionName = "Twilio";

    public string AccountSid { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
    public string WhatsAppFromNumber { get; set; } = string.Empty;
    public string LoginNotificationContentSid { get; set; } = string.Empty;
    public bool EnableWhatsApp { get; set; }
    public string ApiBaseUrl { get; set; } = "https://api.twilio.com";
}
