/*
 * Holds the signed-in user for the whole application through the shared Current instance. A
 * successful sign-in fills the name and role from UserAccountStore, sign-out clears them, and both
 * raise Changed so listeners can refresh.
 */
namespace BriveRen.Services;

public sealed class AuthSession
{
    public static AuthSession Current { get; } = new();

    public string? Username { get; private set; }
    public string? DisplayName { get; private set; }
    public UserRole? Role { get; private set; }

    public bool IsAuthenticated => Username != null;
    public bool IsAdmin => Role == UserRole.Admin;
    public bool IsTestDepartment =>
        Username != null && UserAccountStore.IsTestDepartmentUsername(Username);
    public bool IsDevelopmentUser =>
        Username != null && UserAccountStore.IsDevelopmentUsername(Username);

    public event EventHandler? Changed;

    public bool TrySignIn(string username, string password)
    {
        // A failed attempt returns false and leaves any existing session untouched.
        if (!UserAccountStore.TryAuthenticate(username, password, out var account) || account == null)
            return false;

        Username = account.Username;
        DisplayName = account.DisplayName;
        Role = account.Role;
        AppConsole.LogApplication($"User signed in: {account.DisplayName} ({account.Username}) as {account.Role}");
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void SignOut()
    {
        // Only a real session is logged, but Changed is still raised when signing out while
        // already signed out; Role then stays null, so IsAdmin is false.
        if (IsAuthenticated)
        {
            string who = DisplayName ?? Username ?? "User";
            AppConsole.LogApplication($"User signed out: {who} ({Username})");
        }

        Username = null;
        DisplayName = null;
        Role = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string AccountLabel => DisplayName ?? Username ?? string.Empty;
}
