// Stand-in for the WebView2 control of the Microsoft.Web.WebView2 package, whose runtime exists
// only on Windows. It holds just the members this project calls and hands the browser's work to
// Debian's headless Chromium through chromedriver (Selenium.WebDriver). It draws nothing.
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using OpenQA.Selenium.Chrome;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Unlike WebView2, which creates its own browser environment, this stub always starts
        /// headless Chromium through chromedriver at fixed paths and takes no environment argument.
        /// </summary>
        public async Task EnsureCoreWebView2Async()
        {
            var service = ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver");
            var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu",
                "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--no-first-run");

            var driver = await Task.Run(() => new ChromeDriver(service, options));
            CoreWebView2 = new CoreWebView2(driver);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CoreWebView2?.Driver.Quit();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        internal ChromeDriver Driver { get; }

        internal CoreWebView2(ChromeDriver driver)
        {
            Driver = driver;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            var context = SynchronizationContext.Current;

            Task.Run(() =>
            {
                Driver.Navigate().GoToUrl(uri);
                string href = (string)Driver.ExecuteScript("return location.href;");
                var args = new CoreWebView2NavigationCompletedEventArgs
                {
                    IsSuccess = !href.StartsWith("chrome-error:", StringComparison.Ordinal)
                };

                // With no synchronization context, the event is raised on a thread-pool thread,
                // whereas WebView2 raises NavigationCompleted on the UI thread.
                if (context == null)
                    NavigationCompleted?.Invoke(this, args);
                else
                    context.Post(_ => NavigationCompleted?.Invoke(this, args), null);
            });
        }

        /// <summary>
        /// Gives the value of the script's last expression as JSON text.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.Run(() =>
                JsonSerializer.Serialize(Driver.ExecuteScript("return eval(arguments[0]);", javaScript)));
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }
}
