/*
 * Keeps the user accounts in a JSON file under the user's application-data folder. Nothing is
 * cached: every call reads the file inside the lock, and every change rewrites the whole file.
 * Passwords are stored only as PasswordHasher hashes. When there are no accounts, one Admin
 * account "admin" with password "admin" is created and saved, so the program can always be
 * signed in to. Usernames are trimmed and compared without regard to case. Refused changes come
 * back as a UserAccountStoreResult carrying a message rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BriveRen.Services;

public enum UserRole
{
    Admin,
    TestDepartment,
    Development,
}

/// <summary>
/// An account as shown to the program; never carries the password hash.
/// </summary>
public sealed record UserAccountSummary(string Username, string DisplayName, UserRole Role);

public sealed record UserAccountStoreResult(bool Success, string ErrorMessage);

/// <summary>
/// Saves and loads user accounts under %AppData%\BriveRen\users.json. Thread-safe.
/// </summary>
public static class UserAccountStore
{
    private sealed class StoredAccount
    {
        public string Username { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public UserRole Role { get; set; }
        public string PasswordHash { get; set; } = string.Empty;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly string StoreDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BriveRen");

    private static readonly string StorePath = Path.Combine(StoreDirectory, "users.json");
    private static readonly object SyncRoot = new();
    private static readonly UserAccountStoreResult Ok = new(true, string.Empty);

    public static IReadOnlyList<UserAccountSummary> GetAll()
    {
        lock (SyncRoot)
        {
            return LoadUnlocked().Select(ToSummary).ToList();
        }
    }

    public static bool TryAuthenticate(string username, string password, out UserAccountSummary? account)
    {
        lock (SyncRoot)
        {
            var stored = Find(LoadUnlocked(), username);
            account = stored != null && PasswordHasher.Verify(password, stored.PasswordHash)
                ? ToSummary(stored)
                : null;
            return account != null;
        }
    }

    public static UserAccountStoreResult AddUser(string username, string displayName, UserRole role, string password)
    {
        lock (SyncRoot)
        {
            var accounts = LoadUnlocked();
            username = username.Trim();
            if (username.Length == 0)
                return Refuse("Enter a username.");
            if (Find(accounts, username) != null)
                return Refuse($"A user named '{username}' already exists.");
            if (string.IsNullOrEmpty(password))
                return Refuse("Enter a password for the new user.");

            accounts.Add(new StoredAccount
            {
                Username = username,
                DisplayName = DisplayNameOrUsername(displayName, username),
                Role = role,
                PasswordHash = PasswordHasher.Hash(password),
            });
            SaveUnlocked(accounts);
            return Ok;
        }
    }

    /// <summary>
    /// An empty newPassword keeps the current password. The username itself cannot change.
    /// </summary>
    public static UserAccountStoreResult UpdateUser(string username, string displayName, UserRole role, string? newPassword)
    {
        lock (SyncRoot)
        {
            var accounts = LoadUnlocked();
            var stored = Find(accounts, username);
            if (stored == null)
                return Refuse($"User '{username}' no longer exists.");
            // Taking the Admin role from the only Admin would leave nobody able to manage users.
            if (role != UserRole.Admin && IsLastAdmin(accounts, stored))
                return Refuse("The last Admin account must keep the Admin role.");

            stored.DisplayName = DisplayNameOrUsername(displayName, stored.Username);
            stored.Role = role;
            if (!string.IsNullOrEmpty(newPassword))
                stored.PasswordHash = PasswordHasher.Hash(newPassword);
            SaveUnlocked(accounts);
            return Ok;
        }
    }

    public static UserAccountStoreResult DeleteUser(string username, string? signedInUsername)
    {
        lock (SyncRoot)
        {
            var accounts = LoadUnlocked();
            var stored = Find(accounts, username);
            if (stored == null)
                return Refuse($"User '{username}' no longer exists.");
            if (string.Equals(stored.Username, signedInUsername?.Trim(), StringComparison.OrdinalIgnoreCase))
                return Refuse("You cannot delete the account you are signed in with.");
            if (IsLastAdmin(accounts, stored))
                return Refuse("The last Admin account cannot be deleted.");

            accounts.Remove(stored);
            SaveUnlocked(accounts);
            return Ok;
        }
    }

    public static bool IsTestDepartmentUsername(string username) => HasRole(username, UserRole.TestDepartment);

    public static bool IsDevelopmentUsername(string username) => HasRole(username, UserRole.Development);

    private static bool HasRole(string username, UserRole role)
    {
        lock (SyncRoot)
        {
            return Find(LoadUnlocked(), username)?.Role == role;
        }
    }

    private static StoredAccount? Find(List<StoredAccount> accounts, string username) =>
        accounts.FirstOrDefault(a => string.Equals(a.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool IsLastAdmin(List<StoredAccount> accounts, StoredAccount account) =>
        account.Role == UserRole.Admin && accounts.Count(a => a.Role == UserRole.Admin) == 1;

    private static string DisplayNameOrUsername(string displayName, string username) =>
        string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim();

    private static UserAccountSummary ToSummary(StoredAccount a) => new(a.Username, a.DisplayName, a.Role);

    private static UserAccountStoreResult Refuse(string message) => new(false, message);

    /// <summary>
    /// The caller must hold SyncRoot. A missing, unreadable or malformed file counts as no
    /// accounts, which seeds and saves the default Admin account.
    /// </summary>
    private static List<StoredAccount> LoadUnlocked()
    {
        List<StoredAccount>? accounts = null;
        try
        {
            if (File.Exists(StorePath))
                accounts = JsonSerializer.Deserialize<List<StoredAccount>>(File.ReadAllText(StorePath), JsonOptions);
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }

        if (accounts is { Count: > 0 })
            return accounts;

        accounts = new List<StoredAccount>
        {
            new() { Username = "admin", DisplayName = "admin", Role = UserRole.Admin, PasswordHash = PasswordHasher.Hash("admin") },
        };
        SaveUnlocked(accounts);
        return accounts;
    }

    /// <summary>
    /// The caller must hold SyncRoot. The directory is created on demand, and write errors
    /// propagate to the caller.
    /// </summary>
    private static void SaveUnlocked(List<StoredAccount> accounts)
    {
        Directory.CreateDirectory(StoreDirectory);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(accounts, JsonOptions));
    }
}
