// PLACEHOLDER (issue 3)
using System.Text.Json.Nodes;
using IxroVio.Data;
namespace IxroVio.Services.Sync;
public sealed class SyncApplier
{
    public SyncApplier(AppDatabase db) { }
    public bool ServerIsTheBooks { get; set; }
    public int Apply(JsonObject body) => throw new NotImplementedException();
}
