// PLACEHOLDER (issue 9)
using IxroVio.Data;
namespace IxroVio.Services;
public enum ShopCloudTarget { None, Drive, Firebase }
public static class ShopCloudTargets { public static string Label(ShopCloudTarget t) => t.ToString(); }
public sealed class ShopCloudBackup
{
    public ShopCloudBackup(AppDatabase db) { }
    public ShopCloudTarget Target => ShopCloudTarget.None;
    public DateTime? LastUpload => null;
    public void SetTarget(ShopCloudTarget target) { }
    public Task<(bool ok, string message)> UploadAsync() => throw new NotImplementedException();
}
public sealed class GoogleDriveAuth
{
    public GoogleDriveAuth(AppDatabase db) { }
    public static bool IsConfigured => false;
    public bool IsConnected => false;
    public string Account => "";
    public Task<bool> ExchangeAsync(string code, string verifier) => throw new NotImplementedException();
    public void Disconnect() { }
}
public static class GoogleLoopback
{
    public static Task<(string, string)?> AskAsync() => throw new NotImplementedException();
}
