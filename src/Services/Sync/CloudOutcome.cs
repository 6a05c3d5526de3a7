// PLACEHOLDER (issue 3)
namespace IxroVio.Services.Sync;
public sealed class CloudOutcome
{
    public bool Ok { get; init; }
    public int Pushed { get; init; }
    public int Pulled { get; init; }
    public string? Error { get; init; }
    public static CloudOutcome Failed(string error) => new() { Error = error };
    public static CloudOutcome Success(int pushed, int applied) => new() { Ok = true, Pushed = pushed, Pulled = applied };
}
