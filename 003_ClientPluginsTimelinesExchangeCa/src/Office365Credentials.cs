/*
 * Holds an Office 365 access token, its expiry, the account's email and a serialized token cache.
 * It is filled either from an MSAL sign-in result or from values stored on an
 * ExchangeCalendarTimeline. Both setters overwrite the same properties, but the timeline path
 * leaves Email as it was.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials {
	/// <summary>
	/// The timeline property keys of the legacy sign-in's user name and encrypted password.
	/// </summary>
	public const string UserName = nameof(UserName);
	public const string Password = nameof(Password);

	internal DateTimeOffset ValidUntilUtc { get; private set; }
	internal string AccessToken { get; private set; }
	internal string Email { get; private set; }
	internal byte[] SerializedTokenCache { get; private set; }
	internal string SerializedTokenCacheFormat { get; private set; }

	/// <summary>
	/// This constructor leaves SerializedTokenCacheFormat null.
	/// </summary>
	public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache) {
		ValidUntilUtc = validUntilUtc;
		AccessToken = accessToken;
		Email = email;
		SerializedTokenCache = serializedTokenCache;
	}

	public Office365Credentials() {
	}

	public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat) {
		// ExpiresOn is converted to UTC so the stored expiry matches the property's UTC meaning
		// whatever offset MSAL returned.
		ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
		AccessToken = authResult.AccessToken;
		Email = authResult.Account.Username;
		SerializedTokenCache = serializedTokenCache;
		SerializedTokenCacheFormat = serializedTokenCacheFormat;
	}

	public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline) {
		try {
			ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
		} catch (FormatException) {
			// An unparsable stored expiry falls back to the earliest possible instant instead of
			// throwing.
			ValidUntilUtc = DateTimeOffset.MinValue;
		}

		AccessToken = timeline.AccessToken;
		// Each stored element is narrowed to a byte to rebuild the cache array.
		SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
		SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
	}
}
