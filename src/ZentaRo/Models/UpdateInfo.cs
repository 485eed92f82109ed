/*
 * Carries a release version, its changelog and one download URL per platform and architecture,
 * each defaulting to an empty string rather than null.
 */
namespace ZentaRo.Models;

public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
    public string WindowsUrl { get; set; } = string.Empty;
    public string LinuxArmUrl { get; set; } = string.Empty;
    public string LinuxX64Url { get; set; } = string.Empty;
    public string LinuxUrl { get; set; } = string.Empty;
    public string MacArmUrl { get; set; } = string.Empty;
    public string MacIntelUrl { get; set; } = string.Empty;
    public string MacUrl { get; set; } = string.Empty;
}
