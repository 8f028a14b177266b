// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms / .Core), which cannot run
// on Linux under Mono. Only the members that MainForm calls are here, and nothing is rendered by this code:
// every WebView2 is one page of a single headless Debian Chromium (/usr/bin/chromium) driven through
// PuppeteerSharp. The visible control shows a screenshot of the rendered page and passes mouse clicks to it.
using System.ComponentModel;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintOrientation
    {
        Portrait,
        Landscape
    }

    public class CoreWebView2CreationProperties
    {
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double ScaleFactor { get; set; } = 1.0;
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11.0;
        public CoreWebView2PrintOrientation Orientation { get; set; }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = string.Empty;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; init; } = string.Empty;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; init; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        /// <summary>
        /// The page turns every message into a string with String(m), so this always returns it;
        /// WebView2 throws ArgumentException when the posted message is not a string.
        /// </summary>
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        private static readonly Lazy<Task<IBrowser>> Browser = new(() => Task.Run(LaunchBrowserAsync));

        // Each page opens this file:// document first, so that the <base href="file:///..."> of its content may load local files.
        private static readonly string BlankPage = Path.Combine(Path.GetTempPath(), "webview2-stand-in-blank.html");

        private CoreWebView2(IPage page) => Page = page;

        internal IPage Page { get; }

        public CoreWebView2Environment Environment { get; } = new();

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        private static async Task<IBrowser> LaunchBrowserAsync()
        {
            File.WriteAllText(BlankPage, "<!doctype html><html><body></body></html>");
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = true,
                Args = new[]
                {
                    "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
                    "--disable-sync", "--no-first-run", "--disable-quic"
                }
            });
            // Closed with the program, or with the domain it was loaded into (as test runners do).
            EventHandler close = (_, _) => browser.CloseAsync().Wait(TimeSpan.FromSeconds(10));
            AppDomain.CurrentDomain.ProcessExit += close;
            AppDomain.CurrentDomain.DomainUnload += close;
            return browser;
        }

        // Events of the page are raised on the UI thread given by ui.
        internal static async Task<CoreWebView2> CreateAsync(SynchronizationContext ui)
        {
            var browser = await Browser.Value;
            var core = new CoreWebView2(await browser.NewPageAsync());
            var page = core.Page;

            await page.ExposeFunctionAsync("__webViewPostMessage", (string message) =>
            {
                ui.Post(_ => core.WebMessageReceived?.Invoke(core, new CoreWebView2WebMessageReceivedEventArgs(message)), null);
                return true;
            });
            await page.EvaluateExpressionOnNewDocumentAsync(
                "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => window.__webViewPostMessage(String(m)) };");
            await page.GoToAsync(new Uri(BlankPage).AbsoluteUri);

            // PuppeteerSharp may report one popup twice.
            var popups = new HashSet<string>();
            page.Popup += (_, e) => ui.Post(_ =>
            {
                if (!popups.Add(e.PopupPage.MainFrame.Id))
                {
                    return;
                }

                // Handled is never read and the popup is always closed; in WebView2 a request left
                // unhandled opens a new window.
                core.NewWindowRequested?.Invoke(core, new CoreWebView2NewWindowRequestedEventArgs { Uri = e.PopupPage.Url });
                _ = e.PopupPage.CloseAsync();
            }, null);

            await page.SetRequestInterceptionAsync(true);
            page.Request += async (_, e) =>
            {
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = e.Request.Url };
                if (e.Request.IsNavigationRequest && e.Request.Frame == page.MainFrame)
                {
                    ui.Send(_ => core.NavigationStarting?.Invoke(core, args), null);
                }

                await (args.Cancel ? e.Request.AbortAsync(RequestAbortErrorCode.Aborted) : e.Request.ContinueAsync());
            };
            return core;
        }

        /// <summary>Runs the script in the page and returns its result as JSON.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Page.EvaluateFunctionAsync<string>("async s => JSON.stringify(await (0, eval)(s)) ?? 'null'", javaScript);
        }

        public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings? printSettings = null)
        {
            string Inches(double value) => value.ToString(CultureInfo.InvariantCulture) + "in";

            var options = printSettings is null
                ? new PdfOptions()
                : new PdfOptions
                {
                    Width = Inches(printSettings.PageWidth),
                    Height = Inches(printSettings.PageHeight),
                    Landscape = printSettings.Orientation == CoreWebView2PrintOrientation.Landscape,
                    Scale = (decimal)printSettings.ScaleFactor,
                    PrintBackground = printSettings.ShouldPrintBackgrounds,
                    DisplayHeaderFooter = printSettings.ShouldPrintHeaderAndFooter,
                    MarginOptions = new MarginOptions
                    {
                        Top = Inches(printSettings.MarginTop),
                        Bottom = Inches(printSettings.MarginBottom),
                        Left = Inches(printSettings.MarginLeft),
                        Right = Inches(printSettings.MarginRight)
                    }
                };
            try
            {
                await Page.PdfAsync(resultFilePath, options);
                return File.Exists(resultFilePath);
            }
            catch (PuppeteerException)
            {
                return false;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private const int ViewportWidth = 800;
        private readonly PictureBox _screen = new() { SizeMode = PictureBoxSizeMode.AutoSize };
        private readonly SemaphoreSlim _busy = new(1, 1);
        private Task<CoreWebView2>? _creating;

        public WebView2()
        {
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            scroller.Controls.Add(_screen);
            Controls.Add(scroller);
            _screen.MouseClick += async (_, e) => await ClickAsync(e.X, e.Y);
        }

        /// <summary>
        /// Only stored here; WebView2 uses it to decide whether files dropped on the control are
        /// opened.
        /// </summary>
        public bool AllowExternalDrop { get; set; }
        /// <summary>
        /// Ignored here; WebView2 reads these properties when it creates its environment.
        /// </summary>
        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        /// <summary>
        /// Never applied to the page, which WebView2 would zoom by this factor.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>
        /// This colors only the control around the screenshot, not the page as WebView2 does.
        /// </summary>
        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// Raised only by NavigateToString here, whereas WebView2 raises it after every navigation,
        /// such as a followed link.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public async Task EnsureCoreWebView2Async()
        {
            CoreWebView2 = await (_creating ??= CoreWebView2.CreateAsync(SynchronizationContext.Current!));
        }

        /// <summary>
        /// Takes HTML of any size here; WebView2 limits it to 2 MB.
        /// </summary>
        public async void NavigateToString(string htmlContent)
        {
            var success = true;
            await _busy.WaitAsync();
            try
            {
                await EnsureCoreWebView2Async();
                await CoreWebView2.Page.SetContentAsync(htmlContent);
                await RenderAsync();
            }
            catch (PuppeteerException)
            {
                success = false;
            }
            finally
            {
                _ = _busy.Release();
            }

            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        private async Task ClickAsync(int x, int y)
        {
            await _busy.WaitAsync();
            try
            {
                await CoreWebView2.Page.Mouse.ClickAsync(x, y);
                await Task.Delay(300);
                await RenderAsync();
            }
            catch (PuppeteerException)
            {
            }
            finally
            {
                _ = _busy.Release();
            }
        }

        // The viewport is as tall as the page, so the screenshot shows it whole and clicks need no scrolling.
        private async Task RenderAsync()
        {
            var page = CoreWebView2.Page;
            await page.BringToFrontAsync(); // a page in the background makes no frames to capture
            await page.SetViewportAsync(new ViewPortOptions { Width = ViewportWidth, Height = 600 });
            var height = await page.EvaluateExpressionAsync<int>("document.documentElement.scrollHeight");
            await page.SetViewportAsync(new ViewPortOptions { Width = ViewportWidth, Height = Math.Min(Math.Max(height, 1), 16384) });
            using var png = new MemoryStream(await page.ScreenshotDataAsync());
            using var shot = Image.FromStream(png);
            var old = _screen.Image;
            _screen.Image = new Bitmap(shot);
            old?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
            {
                _ = CoreWebView2.Page.CloseAsync();
            }

            base.Dispose(disposing);
        }
    }
}
