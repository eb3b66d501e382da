/*
 * Exercises UserAccountStore and AuthSession sign-in against a users.json in the test
 * application-data folder, which each test deletes first so it starts from the seeded admin.
 */
using BriveRen.Services;
using Xunit;

namespace BriveRen.Tests;

/// <summary>
/// These tests share the AppData collection because they all read and write the same users.json and
/// the store's static state.
/// </summary>
[Collection("AppData")]
public class UserAccountTests
{
    public UserAccountTests()
    {
        // On Linux ApplicationData follows XDG_CONFIG_HOME, so this is the test folder set by
        // TestAppData. Deleting the file makes the store start again from the seeded admin alone.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriveRen", "users.json");
        if (File.Exists(path))
            File.Delete(path);
    }

    [Fact]
    public void SeededAdminSignsInAndWrongPasswordIsRejected()
    {
        var session = new AuthSession();

        Assert.False(session.TrySignIn("admin", "wrong"));
        Assert.True(session.TrySignIn("admin", "admin"));
        Assert.True(session.IsAdmin);
    }

    [Fact]
    public void AddEditAndDeleteAccount()
    {
        Assert.True(UserAccountStore.AddUser("tina", "Tina", UserRole.TestDepartment, "pw1").Success);
        Assert.True(UserAccountStore.IsTestDepartmentUsername("tina"));

        // An empty password keeps the old one, so "pw1" still signs in on the next line while the
        // name and role change.
        Assert.True(UserAccountStore.UpdateUser("tina", "Tina D", UserRole.Development, "").Success);
        Assert.True(UserAccountStore.TryAuthenticate("tina", "pw1", out var kept));
        Assert.Equal(new UserAccountSummary("tina", "Tina D", UserRole.Development), kept);

        Assert.True(UserAccountStore.UpdateUser("tina", "Tina D", UserRole.Development, "pw2").Success);
        Assert.True(UserAccountStore.TryAuthenticate("tina", "pw2", out _));

        Assert.True(UserAccountStore.DeleteUser("tina", "admin").Success);
        Assert.DoesNotContain(UserAccountStore.GetAll(), u => u.Username == "tina");
    }

    [Fact]
    public void InvalidNewAccountsAreRefused()
    {
        // A blank username is refused, as is "ADMIN", which differs from the seeded admin only by
        // case. A new account with an empty password is refused too.
        Assert.False(UserAccountStore.AddUser(" ", "", UserRole.Admin, "pw").Success);
        Assert.False(UserAccountStore.AddUser("ADMIN", "", UserRole.Admin, "pw").Success);
        Assert.False(UserAccountStore.AddUser("dev", "", UserRole.Development, "").Success);
        // None of the three refused accounts was stored, so only the seeded admin remains.
        Assert.Single(UserAccountStore.GetAll());
    }

    [Fact]
    public void SignedInAccountAndLastAdminAreProtected()
    {
        UserAccountStore.AddUser("dev", "", UserRole.Development, "pw");

        // The second argument is the signed-in user, so an account cannot delete itself.
        var signedIn = UserAccountStore.DeleteUser("dev", "dev");
        Assert.False(signedIn.Success);
        Assert.NotEmpty(signedIn.ErrorMessage);
        // Neither deleting nor demoting the only admin is allowed. That keeps at least one admin
        // account.
        Assert.False(UserAccountStore.DeleteUser("admin", "dev").Success);
        Assert.False(UserAccountStore.UpdateUser("admin", "admin", UserRole.Development, null).Success);
        // Only admin and dev exist, showing that none of the refused changes took effect.
        Assert.Equal(2, UserAccountStore.GetAll().Count);
    }
}
