/*
 * Answers a user's query as text, given the user and a role name.
 */
using Models;

namespace API.WhatsApp;

public interface IWhatsAppAIService
{
    Task<string> AskAsync(User user, string roleName, string query);
}
