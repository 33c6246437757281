/*
 * Builds a possessive phrase for a profile name in Spanish or English, and declares a record
 * holding two flags and text.
 */
using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Services;

public sealed record SpaceCheck(bool Usable, bool Recommend, string Text);

public static class PersonText
{
    public static string Possessive(string name)
    {
        // Whitespace-only names count as missing and get the generic phrase; other names are
        // trimmed first.
        var hasName = !string.IsNullOrWhiteSpace(name);
        if (Loc.IsSpanish)
            return hasName ? $"de {name.Trim()}" : "de este perfil";
        return hasName ? $"{name.Trim()}'s" : "this profile's";
    }
}
