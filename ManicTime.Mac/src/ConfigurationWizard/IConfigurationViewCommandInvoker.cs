using System;
using AppKit;

namespace ManicTime.Mac.ConfigurationWizard
{
    // A wizard step that presses the wizard's buttons itself.
    public interface IConfigurationViewCommandInvoker
    {
        bool OverridesNextCommand { get; }

        void SetInvokeCommands(
            Action<bool> setIsRefreshing,
            ref EventHandler onTaskCancel,
            Action<Action<NSButton>> invokeNextCommand,
            Action<Action<NSButton>> invokeCancelCommand);
    }
}
