/*
 * Settings for a model API client; any property left unset keeps the initial value given here, and
 * ApiKey starts empty.
 */
namespace API.Configuration;

public sealed class ClaudeOptions
{
    public const string SectionName = "Claude";

    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = "claude-sonnet-4-5";
    public int MaxTokens { get; set; } = 1000;
    public string ApiUrl { get; set; } = "https://api.anthropic.com/v1/messages";
}
