/*
 * Loads appsettings.json from the application's base directory once, in the static constructor,
 * and exposes the built configuration plus single-key string lookups to the rest of the program.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace FirmwareUpgrade.Util;

public class AppConfig
{
    private static IConfiguration _configuration;
    
    static AppConfig()
    {
        var basePath =  AppDomain.CurrentDomain.BaseDirectory;
        _configuration = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .Build();
    }
    
    public static IConfiguration Configuration => _configuration;
    
    
    /// <summary>
    /// Nested settings are reached with colon-separated keys; a key that is absent yields null.
    /// </summary>
    public static string GetValue(string key) => _configuration[key];
}
