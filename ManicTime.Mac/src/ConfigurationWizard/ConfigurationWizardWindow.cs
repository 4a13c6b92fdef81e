/*
 * Shows the setup wizard's window around one step and wires its buttons. The step is configured
 * first and then given invokers that hand Next or Cancel to a callback on the main thread. Only
 * after that is its view added, so the invokers exist before the step's view appears and starts
 * signing in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationState;
using ManicTime.Client.ConfigurationWizard.Configuration.ConfigurationWizard;
using ManicTime.Mac.ConfigurationWizard.CloudCredentialsView;

namespace ManicTime.Mac.ConfigurationWizard
{
    // The setup wizard's window, hosting the cloud sign-in step with Next and Cancel.
    public class ConfigurationWizardWindow : NSWindow
    {
        private readonly NSButton _next = new() { Title = "Next" };
        private readonly NSButton _cancel = new() { Title = "Cancel" };
        /// <summary>
        /// Replaced by the confirmed state when Next completes.
        /// </summary>
        private ConfigurationState _state = new();

        public async Task ShowAsync(CloudCredentialsViewController step)
        {
            var result = await step.ConfigureAsync(_state, CancellationToken.None);
            EventHandler onTaskCancel = null;
            step.SetInvokeCommands(_ => { }, ref onTaskCancel,
                press => InvokeOnMainThread(() => press(_next)),
                press => InvokeOnMainThread(() => press(_cancel)));
            // A step that overrides Next starts with Next disabled and enables it itself.
            _next.Enabled = !step.OverridesNextCommand;
            _next.Activated += async (s, e) =>
            {
                // With Confirm, the step saves its result and returns the new state before the
                // window closes.
                if (result.ResponseAction == ViewResponseAction.Confirm)
                {
                    _state = await step.ConfirmAsync(_state, CancellationToken.None);
                }
                Console.WriteLine("Signed in as " + _state.CloudLicense?.Email);
                InvokeOnMainThread(Close);
            };
            _cancel.Activated += (s, e) => Close();

            ContentView = new NSView();
            ContentView.AddSubview(step.View);
            // Only the buttons the step's configuration asks for are shown.
            if (result.Buttons.HasFlag(WizardButtons.Next))
            {
                ContentView.AddSubview(_next);
            }
            if (result.Buttons.HasFlag(WizardButtons.Cancel))
            {
                ContentView.AddSubview(_cancel);
            }
            InvokeOnMainThread(() => MakeKeyAndOrderFront(this));
        }
    }
}
