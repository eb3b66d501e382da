/*
 * Looks up the program's display texts by key in the English string resource. Format fills the
 * text's {0}, {1}… placeholders with the arguments. A key that the resource lacks shows as itself.
 */
using System.Globalization;
using System.Resources;

namespace BriveRen.Localization;

public static class Loc
{
    private static readonly ResourceManager Resources = new("BriveRen.Localization.Strings", typeof(Loc).Assembly);

    public static string Get(string key) => Resources.GetString(key, CultureInfo.InvariantCulture) ?? key;

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
