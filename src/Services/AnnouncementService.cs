/*
 * Fetches recent announcements as JSON over HTTP and returns their list. Any network, timeout or
 * parse failure becomes an empty result, so callers never see an exception.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Alretix.Updater.Models;
using Resources;

namespace Alretix.Updater.Services;

public class AnnouncementService
{
    private const string ApiUrl = "https://updates.example/api/announcements/public/recent";
    private readonly HttpClient _httpClient;

    public AnnouncementService()
    {
        // The 8-second timeout bounds how long a caller waits before falling back to the empty
        // array.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<IReadOnlyList<AnnouncementItem>> GetRecentAnnouncementsAsync()
    {
        try
        {
            var json = await _httpClient.GetStringAsync(StringTable.GetString530());
            var response = JsonConvert.DeserializeObject<AnnouncementApiResponse>(json);
            
            // A reply is used only when Success is true and the nested list exists. A null body, a
            // false flag or missing data all fall through to the empty array.
            if (response?.Success == true && response.Data?.Announcements != null)
            {
                return response.Data.Announcements;
            }
        }
        catch
        {
            // Silently fail and return empty list
        }

        return Array.Empty<AnnouncementItem>();
    }
}
