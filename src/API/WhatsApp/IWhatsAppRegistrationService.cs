/*
 * Reports whether a phone number is mid-registration and turns that phone's messages into reply
 * text.
 */
namespace API.WhatsApp;

public interface IWhatsAppRegistrationService
{
    bool IsInRegistration(string phone);
    Task<string> ProcessAsync(string phone, string body);
}
