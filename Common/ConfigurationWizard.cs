/*
 * Carries the wizard state and the contracts a wizard step implements. A step is first configured,
 * which returns the buttons to show and what Next does, and then confirmed, which returns a new
 * ConfigurationState. ConfigurationService backs the cloud step: it asks for Next and Cancel with
 * Confirm, and on confirm saves the license and records it in the state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationState;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationWizard;
using ManicTime.Client.Licensing.Cloud;
using ManicTime.Client.Licensing.Cloud.CloudAuthentication;

namespace ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationState
{
    // What the setup wizard has configured so far.
    public record ConfigurationState(CloudLicense CloudLicense = null);
}

namespace ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationWizard
{
    [Flags]
    public enum WizardButtons { Next = 1, Cancel = 2 }

    // What the wizard's Next does with the step.
    public enum ViewResponseAction { Confirm }

    public class ViewConfigurationResult
    {
        public WizardButtons Buttons { get; private init; }
        public ViewResponseAction ResponseAction { get; private init; }

        /// <summary>
        /// The only way to build a result, since both properties have private init accessors.
        /// </summary>
        public static ViewConfigurationResult LoadWithConfiguration(WizardButtons buttons, ViewResponseAction responseAction) =>
            new() { Buttons = buttons, ResponseAction = responseAction };
    }
}

namespace ManicTime.Client.ConfigurationWizard.ServerCredentialsView
{
    public interface ICredentialsConfigurationView
    {
        Task<ViewConfigurationResult> ConfigureAsync(ConfigurationState state, CancellationToken cancellationToken);

        Task<ConfigurationState> ConfirmAsync(ConfigurationState state, CancellationToken cancellationToken);
    }
}

namespace ManicTime.Client.ConfigurationWizard.CloudCredentialsView
{
    public interface ICloudCredentialsConfigurationView : ServerCredentialsView.ICredentialsConfigurationView { }
}

namespace ManicTime.Client.Tracker.ConfigurationWizard.Configuration
{
    public class ConfigurationService(CloudLicenseService cloudLicenseService)
    {
        /// <summary>
        /// The state is returned unchanged.
        /// </summary>
        public (ConfigurationState State, WizardButtons Buttons, ViewResponseAction ResponseAction) ConfigureCredentialsView(ConfigurationState state) =>
            (state, WizardButtons.Next | WizardButtons.Cancel, ViewResponseAction.Confirm);

        public async Task<ConfigurationState> ConfirmCloudCredentialsViewAsync(ConfigurationState state, CloudAuthorizationData authorizationData, CancellationToken cancellationToken)
        {
            // The license is written to the settings file before the state changes; the result is
            // a copy made with "with", leaving the caller's state as it was.
            var license = await cloudLicenseService.SaveLicenseAsync(authorizationData).ConfigureAwait(false);
            return state with { CloudLicense = license };
        }
    }
}
