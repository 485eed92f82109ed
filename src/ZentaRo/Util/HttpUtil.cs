/*
 * Wraps the HTTP calls used by the updater: a version-list query and a whole-file download.
 * GetVersionDataAsync builds the query URL from configuration and delegates to RequestAsync, which
 * deserializes the JSON body. Both public entry points catch failures, log them through LogsUtil
 * and return a default or empty result instead of throwing, so callers must check for null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FirmwareUpgrade.Util;
using ZentaRo.Models;
using System;
using System.Formats.Asn1;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaRo.Util
{
    /// <summary>
    /// HttpUtil class is used to encapsulate HTTP operations, including file downloading and API requests.
    /// </summary>
    public class HttpUtil
    {
        /// <summary>
        /// An empty or null modelName throws before any request is made. Builds
        /// base?modelName=...&amp;scope=... and returns the deserialized body, or default(T), which
        /// is null for class types, on any request or parse error.
        /// </summary>
        public async Task<T> GetVersionDataAsync<T>(string modelName, int scope=0)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                throw new ArgumentNullException("Spec cannot be null");
            }
            // Constructing a request URL with query parameters.
            string requestUrl = $"{AppConfig.GetValue("SoftFileDownLoadUrl")}?modelName={modelName}&scope={scope}";
            if(UpdateWorkflow.CurrentLocalVersion.Major == 0)
            {
                requestUrl = $"{AppConfig.GetValue("testSoftFileDownLoadUrl")}?modelName={modelName}&scope={scope}";
            }
            try
            {
                return await RequestAsync<T>(requestUrl);
            }
            catch (HttpRequestException httpEx)
            {
                LogsUtil.Error("Network request error: " + httpEx.Message);
                return default(T);
            }
            catch (Exception ex)
            {
                LogsUtil.Error("Error: " + ex.Message);
                return default(T);
            }
        }

        /// <summary>
        /// This asynchronous method sends an HTTP GET request to the specified URL and returns the JSON response as the requested type.
        /// </summary>
        public async Task<T> RequestAsync<T>(string url)
        {
            // Initialize the Httpclient instance.
            using (var _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // Each call creates and disposes its own client with a 10 second timeout; a
                // non-success status surfaces as HttpRequestException, which GetVersionDataAsync
                // catches.
                return await _httpClient.GetFromJsonAsync<T>(url);
            }
        }
        /// <summary>
        /// Downloads a whole response into memory and picks a file name. On success Message is
        /// empty; on any failure it returns an empty name, null data and the exception message, so
        /// callers should test FileData for null.
        /// </summary>
        public static async Task<(string FileName, byte[] FileData, string Message)> DownloadFileFromUrlAsync(string url)
        {
            try
            {
                using var _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                string? fileName = null;
                ContentDispositionHeaderValue? contentDisposition = response.Content.Headers.ContentDisposition;
                // The plain filename parameter wins over filename*, and surrounding quotes are
                // stripped from either one.
                if (contentDisposition is not null && !string.IsNullOrEmpty(contentDisposition.FileName))
                {
                    fileName = contentDisposition.FileName.Trim('"');
                }
                else if (contentDisposition is not null && !string.IsNullOrEmpty(contentDisposition.FileNameStar))
                {
                    fileName = contentDisposition.FileNameStar.Trim('"');
                }

                // Without a usable header the last path segment is used: a LocalPath of
                // /files/fw.bin gives fw.bin, while a path ending in / yields empty and falls back
                // to downloaded_file.bin.
                if (string.IsNullOrEmpty(fileName))
                {
                    var uri = new Uri(url);
                    fileName = Path.GetFileName(uri.LocalPath);

                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = "downloaded_file.bin";
                    }
                }

                // Reads the full body into one byte array, so memory use grows with the file size.
                byte[] fileData = await response.Content.ReadAsByteArrayAsync();

                return (fileName, fileData, "");
            }
            catch (Exception ex)
            {
                LogsUtil.Error("File download failed: " + ex.Message);
                return ("", null, ex.Message);
            }
        }
    }
}
