// PLACEHOLDER (issue 4)
using IxroVio.Data;
namespace IxroVio.Services.Activation;
public sealed record Entitlement(string Summary, string? Warning, bool CanBill);
public sealed class ActivationService
{
    public ActivationService(AppDatabase db) { }
    public Task RecheckAsync(bool force) => Task.CompletedTask;
    public Entitlement Current() => new("", null, false);
    public string SignedInEmail => "";
    public void SignOut() { }
}
