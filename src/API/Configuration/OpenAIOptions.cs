/*
 * Settings for a second model API client, shaped like ClaudeOptions but adding Temperature, which
 * starts at 0.7 when unset.
 */
namespace API.Configuration;

public sealed class OpenAIOptions
{
    public const string SectionName = "OpenAI";

    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = "gpt-5-nano";
    public int MaxTokens { get; set; } = 1000;
    public double Temperature { get; set; } = 0.7;
    public string ApiUrl { get; set; } = "https://api.openai.com/v1/responses";
}
