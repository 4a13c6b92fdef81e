/*
 * Reads and stores the cloud sign-in and runs the OpenID Connect login. CloudClient builds a
 * client from the authority and client id in the settings snapshot and hands it an IBrowser.
 * OIDCAuthenticationBrowser shows the start URL through a callback and catches the redirect with a
 * local HttpListener. The caller turns the result into CloudAuthorizationData, which
 * CloudLicenseService saves as a CloudLicense under cloud.license in the user's settings file.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using ManicTime.Client.Licensing.Cloud.CloudAuthentication;
using ManicTime.Client.Licensing.Cloud.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Client.Licensing.Cloud.Settings
{
    /// <summary>
    /// Dotted paths into the settings tree, used with GetValue and Updater.Update.
    /// </summary>
    public static class CloudSettingsKeys
    {
        public const string Authority = "cloud.authority";
        public const string ClientId = "cloud.clientId";
        public const string License = "cloud.license";
    }
}

namespace ManicTime.Client.Licensing.Cloud
{
    public record CloudLicense(string Email, string AccessToken, string RefreshToken, DateTimeOffset AccessTokenExpiration);

    // Keeps the cloud sign-in in the user's saved settings.
    public class CloudLicenseService(GlobalAppSettings settings)
    {
        /// <summary>
        /// Read from the merged snapshot, so a source holding cloud.license overrides the saved
        /// one; null when nothing is stored.
        /// </summary>
        public CloudLicense GetLicense() => settings.GetSnapshot().GetValue<CloudLicense>(CloudSettingsKeys.License);

        public async Task<CloudLicense> SaveLicenseAsync(CloudAuthorizationData authorizationData)
        {
            // The account name from the authorization becomes the license's Email.
            var license = new CloudLicense(authorizationData.Name, authorizationData.AccessToken,
                authorizationData.RefreshToken, authorizationData.AccessTokenExpiration);
            // The update lock is held through the commit and released when the method returns.
            using var updater = await settings.GetUpdaterAsync().ConfigureAwait(false);
            updater.Update(CloudSettingsKeys.License, license, UpdateOptions.Overwrite);
            await updater.CommitAsync().ConfigureAwait(false);
            return license;
        }
    }

    public class CloudClient(GlobalAppSettings appSettings)
    {
        // Code flow with PKCE at the authority that the settings give; the id token comes straight from the token endpoint.
        public Task<LoginResult> LoginAsync(IBrowser browser, string redirectUri, CancellationToken cancellationToken)
        {
            var settings = appSettings.GetSnapshot();
            // A new client is built on each call, so changes to the authority or client id in the
            // settings apply on the next login. offline_access asks for a refresh token, and
            // LoadProfile false skips the user info request, so claims come only from the identity
            // token.
            var client = new OidcClient(new OidcClientOptions
            {
                Authority = settings.GetValue<string>(CloudSettingsKeys.Authority),
                ClientId = settings.GetValue<string>(CloudSettingsKeys.ClientId),
                Scope = "openid profile offline_access",
                RedirectUri = redirectUri,
                Browser = browser,
                LoadProfile = false,
                Policy = new Policy { RequireIdentityTokenSignature = false }
            });
            return client.LoginAsync(new LoginRequest(), cancellationToken);
        }
    }
}

namespace ManicTime.Client.Licensing.Cloud.CloudAuthentication
{
    public record CloudAuthorizationData(string AccessToken, string RefreshToken, DateTimeOffset AccessTokenExpiration,
        DateTimeOffset? AuthenticationTime, string Name);

    public static class OIDCAuthenticationHtmlResponseBuilder
    {
        /// <summary>
        /// Title and message are HTML-encoded, so they can carry any text.
        /// </summary>
        public static string BuildDefaultHtmlTemplate(string title, string message) =>
            $"<html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>";
    }

    // Hands the sign-in page to urlLoaded and waits for the redirect on the redirect URI.
    public class OIDCAuthenticationBrowser(Action<string> urlLoaded, CancellationToken cancellation, string loginHint, string responseHtml) : IBrowser
    {
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            using var listener = new HttpListener();
            // HttpListener prefixes must end with a slash; trimming first avoids a double slash
            // when EndUrl already ends with one.
            listener.Prefixes.Add(options.EndUrl.TrimEnd('/') + "/");
            listener.Start();
            // Either the constructor's token or the one passed by the login client ends the wait.
            // Stopping the listener makes GetContextAsync throw, and the catch below turns that
            // into UserCancel.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation, cancellationToken);
            using var _ = cancel.Token.Register(listener.Stop);

            // StartUrl already carries a query string, so the hint is escaped and appended with an
            // ampersand.
            urlLoaded(loginHint == null ? options.StartUrl : options.StartUrl + "&login_hint=" + Uri.EscapeDataString(loginHint));
            try
            {
                // Only the first request is answered. Its full URL, with the response parameters
                // in the query, goes back to the login client to finish the exchange.
                var context = await listener.GetContextAsync().ConfigureAwait(false);
                var page = Encoding.UTF8.GetBytes(responseHtml ?? OIDCAuthenticationHtmlResponseBuilder.BuildDefaultHtmlTemplate(
                    "Sign-in", "You can return to the application."));
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(page, CancellationToken.None).ConfigureAwait(false);
                context.Response.Close();
                return new BrowserResult { ResultType = BrowserResultType.Success, Response = context.Request.Url.ToString() };
            }
            catch (Exception) when (cancel.IsCancellationRequested)
            {
                // Exceptions that occur without a cancellation propagate to the login client.
                return new BrowserResult { ResultType = BrowserResultType.UserCancel };
            }
        }
    }
}
