/*
 * Where this computer sends an off-site copy of the shop's backup file, and the sending itself. The
 * choice and the time of the last copy sent are this computer's settings. A copy goes to the shop's
 * own Firebase storage bucket with its API key; Google Drive is not configured in this build, so a
 * copy for it is refused with a plain word rather than pretended.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>Where an off-site copy goes.</summary>
public enum ShopCloudTarget { None, Drive, Firebase }

public static class ShopCloudTargets
{
    /// <summary>What the target is called in the "Send a copy to" list.</summary>
    public static string Label(ShopCloudTarget target) => target switch
    {
        ShopCloudTarget.Drive => "Google Drive",
        ShopCloudTarget.Firebase => "Firebase storage",
        _ => "Nowhere",
    };
}

/// <summary>The off-site copy: its target, when one last went, and sending one now.</summary>
public sealed class ShopCloudBackup
{
    private const string TargetKey = "shop_cloud_target_v1";
    private const string LastUploadKey = "shop_cloud_last_upload_v1";

    private readonly AppDatabase _db;
    public ShopCloudBackup(AppDatabase db) => _db = db;

    /// <summary>The stored target; nothing stored is None.</summary>
    public ShopCloudTarget Target => EnumText.Parse(_db.GetSetting(TargetKey), ShopCloudTarget.None);

    /// <summary>When a copy last reached the target, in local time; null before the first.</summary>
    public DateTime? LastUpload =>
        DateTime.TryParse(_db.GetSetting(LastUploadKey), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var when) ? when.ToLocalTime() : null;

    public void SetTarget(ShopCloudTarget target) => _db.SetSetting(TargetKey, target.Name());

    /// <summary>Exports a backup and sends it to the target. The message says what happened either way.</summary>
    public async Task<(bool ok, string message)> UploadAsync()
    {
        switch (Target)
        {
            case ShopCloudTarget.None:
                return (false, "Pick where the copy should go first.");
            case ShopCloudTarget.Drive:
                return (false, GoogleDriveAuth.IsConfigured
                    ? "Connect Google Drive first."
                    : "Google Drive is not available in this build yet.");
        }

        var key = _db.GetSetting("firebase_api_key_v1")?.Trim() ?? string.Empty;
        var bucket = _db.GetSetting("firebase_bucket_v1")?.Trim() ?? string.Empty;
        if (key.Length == 0 || bucket.Length == 0)
            return (false, "Type the API key and the bucket, and save them first.");

        var backup = new BackupService(_db);
        var temp = Path.Combine(Path.GetTempPath(), backup.SuggestedName);
        var error = backup.Export(temp);
        if (error != null) return (false, error);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var url = $"https://firebasestorage.googleapis.com/v0/b/{Uri.EscapeDataString(bucket)}/o"
                      + $"?name={Uri.EscapeDataString("backups/" + Path.GetFileName(temp))}"
                      + $"&key={Uri.EscapeDataString(key)}";
            using var content = new ByteArrayContent(await File.ReadAllBytesAsync(temp));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var response = await http.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
                return (false, $"Firebase would not take the copy ({(int)response.StatusCode}). Check the key and the bucket.");
            _db.SetSetting(LastUploadKey, DateTime.UtcNow.ToString("O"));
            return (true, "Sent. The copy is in your Firebase bucket.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Could not reach Firebase. Check the internet and try again.");
        }
        finally
        {
            // The copy in the bucket is the one that matters; the temp file must not be left behind.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }
}
