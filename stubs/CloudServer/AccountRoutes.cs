/*
 * Stands in for the account server: sign-in, sign-out, the plan and the shop's staff logins.
 * Sign-in is a plain stand-in: any email with a password signs in, the first time as the owner of a
 * new shop, and a staff login signs in to its owner's shop with what the owner gave it. The answer
 * carries the session, the shop's key and this server's own address as the shop's sync address.
 * The plan is always unpaid, and its answer carries the login's session as it is now.
 */
namespace CloudServer;

public static class AccountRoutes
{
    /// <summary>What a sign-in sends.</summary>
    public sealed record SignInAsk(string? Email, string? Password, string? Device);

    /// <summary>What adding a staff login sends.</summary>
    public sealed record StaffAsk(string? Email, string[]? Permissions);

    public static void Map(WebApplication app, ServerData data)
    {
        var book = new AccountBook();

        app.MapPost("/api/account/sign-in", (SignInAsk ask, HttpRequest request) =>
        {
            var email = ask.Email?.Trim() ?? "";
            if (email.Length == 0 || string.IsNullOrEmpty(ask.Password))
                return Results.BadRequest(new { error = "Type your email and password." });
            // A new shop has no name yet: the counter's Setup gives it one.
            var (login, token) = book.SignIn(email, ask.Device ?? "", () => data.NewShop(""));
            return Results.Ok(new
            {
                session = Session(data, login, token),
                syncUrl = $"{request.Scheme}://{request.Host}{request.PathBase}",
                shopKey = login.ShopKey,
            });
        });

        app.MapPost("/api/account/sign-out", (HttpRequest request) =>
        {
            book.SignOut(Token(request));
            return Results.Ok(new { });
        });

        // Every plan question is answered unpaid, always, with the login's session as it is now.
        app.MapGet("/api/account/plan", (HttpRequest request) => book.Holder(Token(request)) is not { } login
            ? NotSignedIn()
            : Results.Ok(new { plan = "Counter plan", paid = false, session = Session(data, login, Token(request)) }));

        app.MapGet("/api/account/staff", (HttpRequest request) => Owner(book, request) is not { } owner
            ? OwnerOnly()
            : Results.Ok(book.StaffOf(owner.ShopKey).Select(s => new { email = s.Email, permissions = s.Permissions })));

        app.MapPost("/api/account/staff", (StaffAsk ask, HttpRequest request) =>
        {
            if (Owner(book, request) is not { } owner) return OwnerOnly();
            var email = ask.Email?.Trim() ?? "";
            if (email.Length == 0) return Results.BadRequest(new { error = "Type the login's email first." });
            return book.AddStaff(owner.ShopKey, email, ask.Permissions ?? []) is { } refused
                ? Results.Conflict(new { error = refused })
                : Results.Ok(new { email });
        });

        app.MapDelete("/api/account/staff/{email}", (string email, HttpRequest request) =>
        {
            if (Owner(book, request) is not { } owner) return OwnerOnly();
            return book.RemoveStaff(owner.ShopKey, email)
                ? Results.Ok(new { email })
                : Results.NotFound(new { error = email + " is not one of this shop's staff logins." });
        });
    }

    /// <summary>A login's session as sign-in and the plan give it: the shop's name and the permissions it has now.</summary>
    private static object Session(ServerData data, AccountLogin login, string token) => new
    {
        email = login.Email,
        shopName = data.ShopName(login.ShopKey) ?? "",
        role = login.IsOwner ? "Owner" : "Staff",
        isOwner = login.IsOwner,
        permissions = login.Permissions,
        token,
    };

    /// <summary>The token the sign-in gave, sent back as a bearer token.</summary>
    private static string Token(HttpRequest request)
    {
        var said = request.Headers.Authorization.ToString();
        return said.StartsWith("Bearer ", StringComparison.Ordinal) ? said["Bearer ".Length..].Trim() : "";
    }

    private static AccountLogin? Owner(AccountBook book, HttpRequest request)
        => book.Holder(Token(request)) is { } owner && (owner.IsOwner || owner.Permissions.Contains("staff.manage")) ? owner : null;

    private static IResult NotSignedIn()
        => Results.Json(new { error = "This computer is not signed in. Sign in again." }, statusCode: 401);

    private static IResult OwnerOnly()
        => Results.Json(new { error = "Only the shop's owner can look after its staff logins." }, statusCode: 403);
}
