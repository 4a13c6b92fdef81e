/*
 * An empty NSView subclass registered as CloudCredentialsView so a nib can create it through
 * initWithCoder.
 */
using AppKit;
using Foundation;

namespace ManicTime.Mac.ConfigurationWizard.CloudCredentialsView
{
    [Register("CloudCredentialsView")]
    public class CloudCredentialsView : NSView
    {
        [Export("initWithCoder:")]
        public CloudCredentialsView(NSCoder coder) : base(coder)
        {
        }
    }
}
