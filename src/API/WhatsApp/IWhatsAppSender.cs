/*
 * Sends plain or templated messages; each returns a string, which the send endpoint reports as the
 * SID.
 */
namespace API.WhatsApp;

public interface IWhatsAppSender
{
    Task<string> SendAsync(string to, string body);
    Task<string> SendTemplateAsync(string to, string contentSid, Dictionary<string, string> variables);
}
