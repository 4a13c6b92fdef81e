// Stand-in for Cocoa's WebKit and CoreAnimation, written for this client: the web view prints the text of its page.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AppKit;
using Foundation;

namespace WebKit
{
    public class WKWebView : NSView
    {
        private static readonly HttpClient Http = new();

        public WKUIDelegate UIDelegate { get; set; }

        /// <summary>
        /// Prints the page text, with the head and all tags removed, instead of rendering it as
        /// WebKit does; baseUrl is ignored.
        /// </summary>
        public void LoadHtmlString(NSString htmlString, NSUrl baseUrl)
        {
            var text = Regex.Replace(htmlString.ToString(), "<head.*?</head>|<[^>]*>", " ", RegexOptions.Singleline);
            Console.WriteLine("web view: " + WebUtility.HtmlDecode(Regex.Replace(text, @"\s+", " ").Trim()));
        }

        // Fetches the page with an HTTP GET that follows redirects.
        public void LoadRequest(NSUrlRequest request) => Task.Run(async () =>
        {
            try
            {
                LoadHtmlString(new NSString(await Http.GetStringAsync(request.Url.ToString())), request.Url);
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine("web view: " + e.Message);
            }
        });
    }

    public class WKUIDelegate : NSObject
    {
        public virtual WKWebView CreateWebView(WKWebView webView, WKWebViewConfiguration configuration,
            WKNavigationAction navigationAction, WKWindowFeatures windowFeatures) => null;
    }

    public class WKWebViewConfiguration : NSObject
    {
    }

    public class WKWindowFeatures : NSObject
    {
    }

    public class WKFrameInfo : NSObject
    {
    }

    public class WKNavigationAction : NSObject
    {
        public WKFrameInfo TargetFrame { get; set; }
        public NSUrlRequest Request { get; set; }
    }
}

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
    }
}
