/*
 * Holds user preferences stored as JSON, currently only analytics consent.
 */
using System.Text.Json.Serialization;

namespace ZentaRo.Models
{
    public class AppSettings
    {
        public bool IsAnalyticsConsentGranted { get; set; }
    }
}
