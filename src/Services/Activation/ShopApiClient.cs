// PLACEHOLDER (issue 4)
using System.Text.Json.Nodes;
using IxroVio.Data;
namespace IxroVio.Services.Activation;
public sealed record ShopApiAnswer(bool Ok, string? Error, JsonNode? Body);
public sealed class ShopApiClient
{
    public ShopApiClient(AppDatabase db) { }
    public Task<ShopApiAnswer> GetAsync(string path) => throw new NotImplementedException();
    public Task<ShopApiAnswer> PostAsync(string path, object body) => throw new NotImplementedException();
}
