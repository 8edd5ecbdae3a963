/*
 * Gets Microsoft Graph access tokens through MSAL, either by interactive sign-in or silently from
 * a previously saved token cache, and passes each result to the shared Office365Credentials
 * object. RefreshTokenSilentlyAsync is the entry point: it first loads the saved cache bytes into
 * _serializedCache. The before-access callback feeds those bytes into MSAL, and the after-access
 * callback replaces them whenever MSAL changes the cache. When MSAL reports that user interaction
 * is needed, it falls back to the interactive path; other exceptions raised inside its try block
 * are logged rather than rethrown.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

#nullable enable

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    private const string MsalV3Format = "MsalV3";
    private byte[]? _serializedCache;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    /// <summary>
    /// Retrieve the auth token interactively
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var genericApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // Only the after-access hook is registered here, so interactive sign-in starts from an
        // empty cache. Its new tokens are captured into _serializedCache before the credentials
        // are stored.
        genericApp.UserTokenCache.SetAfterAccess(AfterAccessNotification);

        var authResult = await genericApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(authResult, _serializedCache, MsalV3Format);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            _serializedCache = _globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var genericApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            genericApp.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

            var accounts = await genericApp.GetAccountsAsync().ConfigureAwait(false);

            // From here on, a token refresh that changes the cache replaces _serializedCache, and
            // that new value is then passed to SetGlobalCredentials.
            genericApp.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            // With no saved account, FirstOrDefault gives null, which MSAL rejects with
            // MsalUiRequiredException; that leads to the interactive fallback below.
            var authResult = await genericApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes,
                    accounts.FirstOrDefault())
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authResult, _serializedCache, MsalV3Format);
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (_serializedCache != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(_serializedCache);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Bytes that are not a valid MSAL v3 cache are retried as an ADAL v3 cache. A
                // second failure is only logged, which leaves the cache empty so the silent
                // request will need interaction.
                try
                {
                    args.TokenCache.DeserializeAdalV3(_serializedCache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Serializing only on change keeps lookups that left the cache untouched from replacing
        // the stored bytes.
        if (args.HasStateChanged)
        {
            _serializedCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
