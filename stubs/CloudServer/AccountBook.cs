/*
 * Stands in for the account server's memory: who may sign in, to which shop and with what
 * permissions, and which devices hold a place in a shop. It keeps everything in memory, like the
 * rest of the stand-in.
 */
namespace CloudServer;

/// <summary>One login: the owner of a shop, or a staff login its owner added.</summary>
public sealed record AccountLogin(string Email, string ShopKey, bool IsOwner, string[] Permissions);

/// <summary>A device signed in to a shop, found by the token its sign-in was given.</summary>
public sealed record AccountPlace(string Email, string Device);

public sealed class AccountBook
{
    private readonly object _lock = new();
    private readonly Dictionary<string, AccountLogin> _logins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AccountPlace> _places = new(StringComparer.Ordinal);

    /// <summary>
    /// Signs an email in on a device and gives the device its place. An email not known yet becomes
    /// the owner of a new shop; the same email signing in again on the same device keeps one place.
    /// </summary>
    public (AccountLogin Login, string Token) SignIn(string email, string device, Func<string> newShop)
    {
        lock (_lock)
        {
            if (!_logins.TryGetValue(email, out var login))
                _logins[email] = login = new AccountLogin(email, newShop(), true, []);
            foreach (var (old, place) in _places.Where(p => p.Value.Device == device
                         && string.Equals(p.Value.Email, email, StringComparison.OrdinalIgnoreCase)).ToList())
                _places.Remove(old);
            var token = Guid.NewGuid().ToString("N");
            _places[token] = new AccountPlace(email, device);
            return (login, token);
        }
    }

    /// <summary>The login a token was given to, or null once it has signed out.</summary>
    public AccountLogin? Holder(string token)
    {
        lock (_lock)
            return _places.TryGetValue(token, out var place) && _logins.TryGetValue(place.Email, out var login) ? login : null;
    }

    /// <summary>Frees the device's place in its shop.</summary>
    public void SignOut(string token)
    {
        lock (_lock) _places.Remove(token);
    }

    /// <summary>The staff logins of one shop, the owner left out.</summary>
    public List<AccountLogin> StaffOf(string shopKey)
    {
        lock (_lock)
            return _logins.Values.Where(l => l.ShopKey == shopKey && !l.IsOwner).OrderBy(l => l.Email).ToList();
    }

    /// <summary>Adds a staff login to a shop. Returns null when added, else the reason it was not.</summary>
    public string? AddStaff(string shopKey, string email, string[] permissions)
    {
        lock (_lock)
        {
            if (_logins.ContainsKey(email)) return email + " already has a login.";
            _logins[email] = new AccountLogin(email, shopKey, false, permissions);
            return null;
        }
    }

    /// <summary>Removes a staff login of this shop and frees every place it held.</summary>
    public bool RemoveStaff(string shopKey, string email)
    {
        lock (_lock)
        {
            if (!_logins.TryGetValue(email, out var login) || login.ShopKey != shopKey || login.IsOwner) return false;
            _logins.Remove(email);
            foreach (var (token, _) in _places.Where(p => string.Equals(p.Value.Email, email, StringComparison.OrdinalIgnoreCase)).ToList())
                _places.Remove(token);
            return true;
        }
    }
}
