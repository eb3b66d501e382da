/*
 * Reads display texts through Loc and checks that an application message reaches the day's audit
 * file, through AuthSession sign-in as the program writes it.
 */
using BriveRen.Localization;
using BriveRen.Services;
using Xunit;

namespace BriveRen.Tests;

[Collection("AppData")]
public class LocAndAuditTests
{
    [Fact]
    public void GetReturnsEnglishTextAndFormatFillsArguments()
    {
        Assert.Equal("Select a user account to edit.", Loc.Get("SelectAUserAccountToEdit"));
        Assert.Equal("3 logs. Double-click a row to load it.", Loc.Format("N0Log1DoubleClickARowTo", 3, "s"));
    }

    [Fact]
    public void SignInAppendsItsLineToTodaysAuditFile()
    {
        Assert.True(new AuthSession().TrySignIn("admin", "admin"));

        Assert.Contains("[Application] User signed in: ", File.ReadAllText(AuditLog.GetCurrentAuditFilePath()));
    }
}
