/*
 * Holds the app registration values and the Microsoft Graph permission scopes that both the
 * interactive and the silent token requests ask for.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    public static string[] GraphScopes = new[]
    {
        "offline_access",
        "User.Read",
        "Calendars.Read",
        "Calendars.ReadWrite",
    };
}
