/*
 * Runs the cloud sign-in step of the setup wizard inside an embedded web view. When the view is
 * about to appear, authorization starts on a background task. It shows a loading page, then lets
 * the OIDC login load its pages into the web view while a local listener waits for the redirect.
 * On success the data is stored, and Next is enabled and clicked through the invoker the wizard
 * supplies, which leads to ConfirmAsync saving the license; a cancellation clicks Cancel instead.
 * Each attempt owns a cancellation source, cancelled when a newer attempt starts or the view
 * disappears, and that cancellation stops its listener.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreAnimation;
using Foundation;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using IdentityModel.OidcClient;
using ManicTime.Client;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationWizard;
using ManicTime.Client.ConfigurationWizard.CloudCredentialsView;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationState;
using ManicTime.Client.ConfigurationWizard.ServerCredentialsView;
using ManicTime.Client.Licensing.Cloud;
using ManicTime.Client.Licensing.Cloud.CloudAuthentication;
using ManicTime.Client.Licensing.Cloud.Settings;
using ManicTime.Client.Tracker.ConfigurationWizard.Configuration;
using WebKit;

namespace ManicTime.Mac.ConfigurationWizard.CloudCredentialsView
{
    [Foundation.Register("CloudCredentialsViewController")]
    public class CloudCredentialsViewController : AppKit.NSViewController, ICloudCredentialsConfigurationView, IConfigurationViewCommandInvoker
    {
        private readonly ConfigurationService _configurationService;
        private readonly CloudLicenseService _cloudLicenseService;
        private readonly CloudClient _cloudClient;

        /// <summary>
        /// Supplied by the wizard in SetInvokeCommands; each runs the given callback with the
        /// matching wizard button. Both must be set before authorization ends, or calling them
        /// throws.
        /// </summary>
        private Action<Action<AppKit.NSButton>> _invokeNextCommand;
        private Action<Action<AppKit.NSButton>> _invokeCancelCommand;

        /// <summary>
        /// Set by OnAuthorizationComplete; ConfirmAsync needs it to be non-null.
        /// </summary>
        private CloudAuthorizationData _authorizationData;

        /// <summary>
        /// The source for the attempt in progress, or null once its scope has been disposed.
        /// </summary>
        private CancellationTokenSource _invocationCancellationTokenSource;
        private readonly object _invocationCancellationSyncRoot = new object();

        #region Constructors

        // Called when created from unmanaged code
        public CloudCredentialsViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Foundation.Export("initWithCoder:")]
        public CloudCredentialsViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public CloudCredentialsViewController(
            ConfigurationService configurationService,
            CloudLicenseService cloudLicenseService,
            CloudClient cloudClient)
            : base("CloudCredentialsView", NSBundle.MainBundle)
        {
            _configurationService = configurationService;
            _cloudLicenseService = cloudLicenseService;
            _cloudClient = cloudClient;

            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        #endregion

        [Outlet]
        private WKWebView cloudWebView { get; set; }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Links that ask for a new window go to the default browser instead of being lost
            // inside the web view.
            cloudWebView.UIDelegate = new OpenTargetBlankUrlsWithDefaultBrowserDelegate(() => View.Window);

            InvokeCloudAuthorizationViewModel();
        }

        public override void ViewWillDisappear()
        {
            // Cancelling stops the attempt's listener, so an unfinished login ends as a
            // cancellation.
            _invocationCancellationTokenSource?.Cancel();
            base.ViewWillDisappear();
        }

        //strongly typed view accessor
        public new CloudCredentialsView View => (CloudCredentialsView)base.View;

        public Task<ViewConfigurationResult> ConfigureAsync(ConfigurationState state, CancellationToken cancellationToken)
        {
            // Only the buttons and the Next action are used; the returned state is dropped.
            var (_, buttons, responseAction) = _configurationService.ConfigureCredentialsView(state);

            return Task.FromResult(ViewConfigurationResult.LoadWithConfiguration(buttons, responseAction));
        }

        public async Task<ConfigurationState> ConfirmAsync(ConfigurationState state, CancellationToken cancellationToken)
        {
            // Confirming before a successful sign-in is an error rather than saving an empty
            // license.
            if (_authorizationData == null)
            {
                throw new InvalidOperationException();
            }

            return await _configurationService.ConfirmCloudCredentialsViewAsync(state, _authorizationData, cancellationToken).ConfigureAwait(false);
        }

        /* Cloud Connection */
        public bool OverridesNextCommand => true;

        /// <summary>
        /// Keeps the wizard's Next and Cancel invokers for when authorization ends.
        /// </summary>
        public void SetInvokeCommands(
            Action<bool> setIsRefreshing, 
            ref EventHandler onTaskCancel, 
            Action<Action<AppKit.NSButton>> invokeNextCommand, 
            Action<Action<AppKit.NSButton>> invokeCancelCommand)
        {
            _invokeNextCommand = invokeNextCommand;
            _invokeCancelCommand = invokeCancelCommand;
        }

        private void OnAuthorizationComplete(CloudAuthorizationData authorizationData)
        {
            _authorizationData = authorizationData;

            // A null result, from a user cancel or a cancelled attempt, is stored as it is and
            // leaves Next untouched.
            if (authorizationData == null)
            {
                return;
            }

            // Next is enabled before the click because the wizard shows it disabled while this
            // step overrides the Next command.
            _invokeNextCommand(button =>
            {
                button.Enabled = true;
                button.PerformClick(this);
            });
        }

        private void InvokeCloudAuthorizationViewModel()
        {
            // The saved license, if any, supplies the login hint.
            var current = _cloudLicenseService.GetLicense();

#pragma warning disable CS4014
            AuthorizeAsync(current)
                .ContinueWith(task =>
                {
                    // AuthorizeAsync ends cancelled when the user picks Cancel in the error box,
                    // or when the wait for that choice is cancelled; the wizard's Cancel button is
                    // then clicked.
                    if (task.IsCanceled)
                    {
                        _invokeCancelCommand(button => button.PerformClick(this));
                    }
                    else
                    {
                        // A faulted task rethrows here through Result, and Forget logs it.
                        OnAuthorizationComplete(task.Result);
                    }
                })
                .Forget();
#pragma warning restore CS4014
        }

        public async Task<CloudAuthorizationData> AuthorizeAsync(CloudLicense existingCloudLicense)
        {
            // Wait for the webview to appear before loading the content.
            await Task.Delay(1).ConfigureAwait(false);

            // Cancels any earlier attempt and gives this one its own token; the scope is released
            // when the method returns.
            using var _ = ReserveListenerScope(out var cancellationToken);

            var loadingHtmlTemplate = OIDCAuthenticationHtmlResponseBuilder.BuildDefaultHtmlTemplate("Login to ManicTime", "Connecting... please wait.");

            // Web view calls run on the main thread, while the attempt itself runs on a background
            // thread.
            InvokeOnMainThread(() => { cloudWebView.LoadHtmlString(new NSString(loadingHtmlTemplate), null); });

            var loginHint = existingCloudLicense?.Email;
            var authenticationBrowser = new OIDCAuthenticationBrowser(
                urlLoaded: url =>
                {
                    InvokeOnMainThread(() => cloudWebView.LoadRequest(new NSUrlRequest(new NSUrl(url))));
                },
                cancellationToken, loginHint, null);
            LoginResult authorization = null;
            try
            {
                // The local listener in OIDCAuthenticationBrowser binds to this redirect URI and
                // answers only its first request.
                authorization = await _cloudClient.LoginAsync(authenticationBrowser, "http://localhost:4005", cancellationToken).ConfigureAwait(false);
                if (authorization.IsError)
                {
                    // A "UserCancel" error returns null, like a cancelled attempt; any other error
                    // goes to the retry prompt below.
                    switch (authorization.Error)
                    {
                        case "UserCancel":
                            return null;
                        default:
                            throw new Exception("Cloud Authorization failed with '" + authorization.Error + "'");
                    }
                }

                // A missing or unauthenticated identity also goes to the retry prompt.
                var cloudIdentity = authorization.User?.Identity;
                if (cloudIdentity == null)
                {
                    throw new InvalidOperationException("User Identity is not set.");
                }

                if (!cloudIdentity.IsAuthenticated)
                {
                    throw new InvalidOperationException("User Identity '" + cloudIdentity.Name + "' is unauthenticated.");
                }

                // The identity name becomes the Email of the saved license.
                return new CloudAuthorizationData(
                    authorization.AccessToken, authorization.RefreshToken,
                    authorization.AccessTokenExpiration, authorization.AuthenticationTime,
                    cloudIdentity.Name);
            }
            catch (TaskCanceledException tce) when (tce.CancellationToken == cancellationToken)
            {
                // A cancellation counts as this attempt's only when it carries this attempt's own
                // token; others fall through to the error handling.
                return null;
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                return null;
            }
            catch (Exception ex)
            {
                // The worker thread blocks on the event until the user answers the box shown on
                // the main thread. If the token is cancelled first, Wait throws
                // OperationCanceledException and the task ends cancelled.
                ApplicationLog.WriteError(ex);

                var isCancel = false;

                var mre = new ManualResetEventSlim(false);
                InvokeOnMainThread(() => WindowHelper.ShowConfirmBox(View.Window,
                    "There was an error configuring your cloud subscription. Please login again.",
                    "Connection failed", res =>
                    {
                        // A result of 0 is taken as Cancel.
                        if (res == 0)
                        {
                            isCancel = true;
                        }

                        mre.Set();
                    }, "Cancel", "Retry"));

                mre.Wait(cancellationToken);

                if (isCancel)
                {
                    // Thrown from an async method, this leaves the task cancelled, which clicks
                    // the wizard's Cancel.
                    throw new OperationCanceledException();
                }

                // Retry starts a new attempt while this one's scope is still open, so the new
                // reservation cancels this attempt's token first.
                return await AuthorizeAsync(existingCloudLicense);
            }
            finally
            {
                authenticationBrowser = null;
            }
        }

        private IDisposable ReserveListenerScope(out CancellationToken cancellationToken)
        {
            // Cancels the previous attempt so its listener stops before this attempt starts one on
            // the same redirect URI.
            if (_invocationCancellationTokenSource != null && !_invocationCancellationTokenSource.IsCancellationRequested)
            {
                _invocationCancellationTokenSource?.Cancel();
            }

            // A monitor must be released by the thread that took it, so both Enter and Exit run on
            // the main thread.
            InvokeOnMainThread(() => { Monitor.Enter(_invocationCancellationSyncRoot); });

            var tokenSource = _invocationCancellationTokenSource = new CancellationTokenSource();
            cancellationToken = tokenSource.Token;
            return new Disposable(() =>
            {
                tokenSource.Dispose();
                // Clears the field only if it still holds this attempt's source, so a newer
                // attempt's source is left in place.
                Interlocked.CompareExchange(ref _invocationCancellationTokenSource, null, tokenSource);

                InvokeOnMainThread(() => { Monitor.Exit(_invocationCancellationSyncRoot); });
            });
        }

        private void ReleaseDesignerOutlets()
        {
            if (cloudWebView != null)
            {
                cloudWebView.Dispose();
                cloudWebView = null;
            }
        }
    }

    class OpenTargetBlankUrlsWithDefaultBrowserDelegate : WKUIDelegate
    {
        private readonly Func<AppKit.NSWindow> _getWindowInstance;

        public OpenTargetBlankUrlsWithDefaultBrowserDelegate(Func<AppKit.NSWindow> getWindowInstance)
        {
            _getWindowInstance = getWindowInstance;
        }

        // fix for omitting url for target blank href in webkit browser
        public override WKWebView CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction navigationAction, WKWindowFeatures windowFeatures)
        {
            // A null target frame means the link asked for a new window, such as target="_blank";
            // it opens in the default browser and the wizard window is minimized.
            if (navigationAction.TargetFrame == null)
            {
                AppKit.NSWorkspace.SharedWorkspace.OpenUrl(navigationAction.Request.Url);

                var window = _getWindowInstance();

                window.Miniaturize(this);
            }

            // Returning null means WebKit creates no new web view.
            return null;
        }
    }
}
