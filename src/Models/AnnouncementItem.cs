/*
 * One announcement and the server's reply that carries them: { success, data: { announcements } }.
 */
namespace Alretix.Updater.Models;

public class AnnouncementItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset PublishedAt { get; set; }
}

public class AnnouncementApiResponse
{
    public bool Success { get; set; }
    public AnnouncementData? Data { get; set; }
}

public class AnnouncementData
{
    public List<AnnouncementItem>? Announcements { get; set; }
}
