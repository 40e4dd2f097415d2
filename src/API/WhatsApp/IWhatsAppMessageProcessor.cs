/*
 * Turns an inbound sender and message body into reply text, which the webhook wraps in TwiML.
 */
namespace API.WhatsApp;

public interface IWhatsAppMessageProcessor
{
    Task<string> ProcessAsync(string from, string body);
}
