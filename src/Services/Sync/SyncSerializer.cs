// PLACEHOLDER (issue 3)
using System.Text.Json.Nodes;
using IxroVio.Data;
namespace IxroVio.Services.Sync;
public sealed class SyncSerializer
{
    public SyncSerializer(AppDatabase db) { }
    public JsonObject Collect(long? since) => throw new NotImplementedException();
    public static long? FromIso(string? iso) => iso is null ? null : DateTimeOffset.Parse(iso).ToUnixTimeSeconds();
    public static string Iso(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
