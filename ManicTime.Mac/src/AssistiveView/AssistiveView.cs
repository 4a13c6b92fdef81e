/*
 * An NSWindow subclass registered as "AssistiveView" so a nib can create it. Its constructors pass
 * the native handle or coder straight through.
 */
using System;
using AppKit;
using Oblatix.ManicTime.Shared.AppSettings;
using Foundation;
using Oblatix.ManicTime.Shared;
using ManicTime.Client;

namespace ManicTime.Mac.AssistiveView
{
	[Register("AssistiveView")]
	public class AssistiveView : NSWindow
    {
        public AssistiveView(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public AssistiveView(NSCoder coder) : base(coder)
		{
		}

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
