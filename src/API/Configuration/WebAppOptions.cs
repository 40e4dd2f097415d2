/*
 * Holds one base URL setting, which stays empty unless configured.
 */
namespace API.Configuration;

public sealed class WebAppOptions
{
    public const string SectionName = "WebApp";

    public string BaseUrl { get; set; } = string.Empty;
}
