/*
 * Shows an always-on-top popup that renders the shared pulse message as styled HTML inside a
 * WebView2 control. The constructor sets the heading from the plugin name, loads the XAML, then
 * starts WebView2 setup without awaiting it. Setup creates an environment whose user data lives
 * under the temp folder, attaches a completion handler and initializes the control; that handler
 * writes the generated page into the control. Later navigations are cancelled, and http or https
 * targets are handed to the system shell instead. Closing the popup flushes the log and ends the
 * whole application.
 */
using Microsoft.Web.WebView2.Core;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaviNo
{
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            SharedData sharedData = SharedData.Instance;
            // The heading is the plugin name followed by " Notification", for example "Foo"
            // becomes "Foo Notification". It is set before InitializeComponent, so it is already
            // in place when the XAML loads.
            PopupHeading = sharedData.pluginName;
            PopupHeading += " Notification";
            InitializeComponent();
            Topmost = true;
            InitializeWebViewAsync();
        }

        /// <summary>
        /// This default only applies until the constructor replaces it.
        /// </summary>
        public string PopupHeading { get; set; } = "NorbeBex Notification";

        private async Task InitializeWebViewAsync()
        {
            // The user data folder sits under the current user's temp path, so its contents last
            // only as long as the system keeps that folder.
            string tempUserDataFolder = Path.Combine(Path.GetTempPath(), "WebView2UserData");

            var environmentOptions = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: null,
                targetCompatibleBrowserVersion: null,
                customSchemeRegistrations: null
            );

            CoreWebView2Environment environment;
            try
            {
                environment = await CoreWebView2Environment.CreateAsync(null, tempUserDataFolder, environmentOptions);
            }
            catch (Exception ex)
            {
                // Raised before the completed handler is attached, for example when the runtime is missing.
                MessageBox.Show($@"Failed to initialize WebView2: {ex}");
                return;
            }

            // The handler is attached before EnsureCoreWebView2Async runs, so the completion
            // event, whether it succeeds or fails, is not missed.
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            await webView.EnsureCoreWebView2Async(environment);
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                var webActivation = WebActivation.Instance; // Access the shared instance
                // The page script cancels Ctrl+wheel and pinch gestures, which stops the user from
                // zooming the content. Braces are doubled because this is an interpolated string.
                // The pulse message is inserted into the body as-is, so any markup it contains,
                // such as links, is rendered.
                var htmlContent = $@"<!DOCTYPE html>
                            <html>
                            <head>
                                <meta charset=""UTF-8"">
                                <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
                                <title>Notifications</title>
                                <script>
                                    (function() {{
                                      document.addEventListener(""wheel"", function(event) {{
                                        if (event.ctrlKey) {{
                                          event.preventDefault();
                                        }}
                                      }}, {{ passive: false }});

                                      document.addEventListener(""touchmove"", function(event) {{
                                        if (event.scale !== 1) {{
                                          event.preventDefault();
                                        }}
                                      }}, {{ passive: false }});
                                    }})();
                                </script>
                                <style>
                                    body {{ font-family: 'Helvetica Neue', Helvetica, Arial; 
                                           font-size: 14px;
                                           line-height: 1.1;
                                           color: #9C9C9C; 
                                           background-color: #1D1D1D; }}
                                    a {{ color: rgb(87,156,248); text-decoration: underline; }}
                                    ::-webkit-scrollbar {{
                                        width: 25px;
                                    }}

                                    ::-webkit-scrollbar-track {{
                                        box-shadow: inset 0 0 14px 14px rgb(12,12,12);
                                        border: solid 4px transparent;
                                        border-radius: 12px;
                                    }}

                                    ::-webkit-scrollbar-thumb {{
                                        box-shadow: inset 0 0 14px 14px #2B2B2B;
                                        border: solid 4px transparent;
                                        border-radius: 12px;
                                    }}

                                    ::-webkit-scrollbar-thumb:hover {{
                                        box-shadow: inset 0 0 14px 14px #9C9C9C;
                                        border: solid 4px transparent;
                                    }}
                                </style>
                            </head>
                            <body>{webActivation.pulseMessage}</body>
                            </html>";
                // This navigation starts the first navigation that WebView_Navigating sees.
                webView.NavigateToString(htmlContent);
            }
            else
            {
                MessageBox.Show($@"Failed to initialize WebView2: {e.InitializationException}");
            }
        }

        /// <summary>
        /// Whenever the popup loses focus, it sets Topmost again and reactivates itself, so it
        /// stays in front until it is closed.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            Topmost = true;
            Activate();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The log is flushed before Shutdown, so buffered Serilog events are written before
            // the process ends.
            Log.CloseAndFlush();
            Application.Current.Shutdown();
        }

        private void WebView_Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigations with an id of 1 or 2 go ahead unchanged. Every later one is cancelled,
            // so the popup itself never leaves its page.
            if (e.NavigationId > 2)
            {
                e.Cancel = true;
                // Only absolute http or https URIs are opened. Other schemes, and URIs that fail
                // to parse, are cancelled and nothing else happens.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // UseShellExecute lets the operating system open the URL in the default
                    // browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
            }
        }
    }
}
