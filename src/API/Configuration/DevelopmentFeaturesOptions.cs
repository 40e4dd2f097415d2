/*
 * Groups three feature switches under one section name; each switch is false unless configuration
 * sets it.
 */
namespace API.Configuration;

public class DevelopmentFeaturesOptions
{
    public const string SectionName = "DevelopmentFeatures";

    public bool EnablePreloadedData { get; set; }
    public bool ShowDeveloperInfo { get; set; }
    public bool EnableDetailedErrors { get; set; }
}
