using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XmlXlsRdfViewer.Tests;

/// <summary>
/// Runs a MainForm as Program does, on a UI thread of its own, and drives it from the test.
/// </summary>
internal sealed class Ui
{
    public MainForm Form { get; private set; } = null!;

    /// <summary>Captions of the message boxes shown so far; each is closed as soon as it is seen.</summary>
    public List<string> MessageBoxes { get; } = new();

    /// <summary>Called once for each PdfExportDialog that opens.</summary>
    public Action<Form>? OnPdfDialog { get; set; }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xmlviewer-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    // Mono's WinForms posts every await continuation to the thread that first made a control,
    // so all forms of the test run live on this one UI thread.
    private static readonly Lazy<Control> Host = new(() =>
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var host = new Control();
            _ = host.Handle;
            ready.SetResult(host);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static void Run(string? initialPath, Func<Ui, Task> body)
    {
        var ui = new Ui();
        var done = new TaskCompletionSource<bool>();
        Host.Value.BeginInvoke(new Action(() =>
        {
            var form = new MainForm(initialPath);
            ui.Form = form;
            var seen = new HashSet<Form>();
            var watcher = new System.Windows.Forms.Timer { Interval = 100 };
            watcher.Tick += (_, _) =>
            {
                foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form && f.IsHandleCreated && f.Visible && seen.Add(f)).ToList())
                {
                    if (other is PdfExportDialog)
                    {
                        other.BeginInvoke(new Action(() => ui.OnPdfDialog?.Invoke(other)));
                        continue;
                    }

                    ui.MessageBoxes.Add(other.Text);
                    other.BeginInvoke(new Action(other.Close));
                }
            };
            watcher.Start();
            form.Shown += async (_, _) =>
            {
                Exception? error = null;
                try
                {
                    await body(ui);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                watcher.Dispose();
                form.Close();
                _ = error == null ? done.TrySetResult(true) : done.TrySetException(error);
            };
            form.Show();
        }));
        if (!done.Task.Wait(TimeSpan.FromMinutes(2)))
        {
            throw new TimeoutException("The form did not finish.");
        }
    }

    public static T Find<T>(Control root, string name) where T : Control
    {
        return (T)root.Controls.Find(name, true).Single();
    }

    public string Status => Find<Label>(Form, "statusLabel").Text;

    public TabControl Tabs => Find<TabControl>(Form, "tabs");

    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for: " + what);
            }

            await Task.Delay(100);
        }
    }

    public Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

    /// <summary>Runs a script in the selected tab's preview and returns its result as JSON.</summary>
    public async Task<string> RunScript(string script)
    {
        var webView = Tabs.SelectedTab!.Controls.OfType<WebView2>().Single();
        await webView.EnsureCoreWebView2Async();
        return await webView.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>The text that Chromium shows in the selected tab's preview.</summary>
    public async Task<string> PageText()
    {
        var json = await RunScript("document.body ? document.body.innerText : ''");
        return System.Text.Json.JsonSerializer.Deserialize<string>(json) ?? string.Empty;
    }

    /// <summary>Waits until the selected tab's preview contains the text.</summary>
    public Task UntilPageShows(string text) => Until(async () => (await PageText()).Contains(text), "page text " + text);
}
