// PLACEHOLDER (issue 3): the shops the stand-in keeps, by shop key.
namespace CloudServer;

public sealed class ServerData
{
    /// <summary>Makes a new shop with this name and returns its key.</summary>
    public string NewShop(string name) => throw new NotImplementedException();

    /// <summary>Whether a shop has this key.</summary>
    public bool HasShop(string key) => throw new NotImplementedException();

    /// <summary>The shop's name, or null when no shop has this key.</summary>
    public string? ShopName(string key) => throw new NotImplementedException();
}
