/*
 * Holds a provider name string, with a default used when configuration omits it.
 */
namespace API.Configuration;

public sealed class WhatsAppAIOptions
{
    public const string SectionName = "WhatsAppAI";

    public string Provider { get; set; } = "OpenAI";
}
