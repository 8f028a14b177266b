/*
 * A Windows Forms viewer that loads an XML file, a folder or a ZIP archive into a tabbed WebView2
 * preview and exports the shown HTML to PDF. Every successful load ends in
 * LoadFromXmlIntoStateAsync and LoadXmlPreviewAsync. Those pick one of three renderings: a
 * kousei.xml index, an XSLT result from a stylesheet found by LayoutHelpers, or a flat leaf-value
 * table. They then add a base href and a link-click script and navigate the tab's WebView2 to the
 * string. Each tab owns an XmlTabState in _tabStates, and SyncUiToSelectedTab copies the selected
 * tab's path and HTML into the fields ExportPdfAsync reads. Links to .xml, .zip or folders open in
 * new tabs; PDF output re-renders the stored HTML in a hidden WebView2 sized from the measured
 * content width.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;

namespace XmlXlsRdfViewer;

/// <summary>
/// Main window. Besides the designer controls it keeps per-tab load state, a list of ZIP extraction
/// folders deleted on close, and a lazily created hidden WebView2 used only for printing.
/// </summary>
public class MainForm : Form
{
    private System.ComponentModel.IContainer? components;

    // UI (designer) fields
    private System.Windows.Forms.SplitContainer mainSplit;
    private System.Windows.Forms.TableLayoutPanel leftLayout;
    private System.Windows.Forms.Label appTitleLabel;
    private System.Windows.Forms.TableLayoutPanel buttonPanel;
    private System.Windows.Forms.Button openXmlButton;
    private System.Windows.Forms.Button openFolderButton;
    private System.Windows.Forms.Button exportPdfButton;
    private System.Windows.Forms.Label hintLabel;
    private System.Windows.Forms.Label statusLabel;

    private System.Windows.Forms.TabControl tabs;
    private System.Windows.Forms.TabPage tabXml;

    /// <summary>
    /// The designer's WebView2 for the first tab; tabs opened from links get their own in
    /// OpenInNewTabAsync.
    /// </summary>
    private Microsoft.Web.WebView2.WinForms.WebView2 xmlWebView;

    /// <summary>
    /// Path of the XML in the selected tab, copied from its XmlTabState by SyncUiToSelectedTab and
    /// read by ExportPdfAsync, where null blocks export.
    /// </summary>
    private string? _currentXmlPath;

    // HTML currently rendered for the selected tab.
    private string? _currentXmlHtml;

    // Hidden off-screen WebView2 used only for PDF printing.
    private Microsoft.Web.WebView2.WinForms.WebView2? _pdfWebView;

    /// <summary>
    /// Folders returned by ZIP extraction. Each is added before its content is checked, so
    /// CleanupTempFolders removes it even when the ZIP held no XML.
    /// </summary>
    private readonly List<string> _tempExtractedFolders = new();
    /// <summary>
    /// Maps each TabPage to its state. A page must be registered here before it is selected, or
    /// GetSelectedTabState falls back to the first tab.
    /// </summary>
    private readonly Dictionary<TabPage, XmlTabState> _tabStates = new();

    /// <summary>
    /// Per-tab record. The page and its WebView2 are fixed at creation, while path, rendered HTML
    /// and status text change with each load into that tab.
    /// </summary>
    private sealed class XmlTabState
    {
        public required TabPage TabPage { get; init; }
        public required Microsoft.Web.WebView2.WinForms.WebView2 WebView { get; init; }
        public string? XmlPath { get; set; }
        public string? XmlHtml { get; set; }
        public string? StatusText { get; set; }
        /// <summary>
        /// Set once EnsureTabWebViewAsync attaches the WebView2 event handlers, so repeated loads
        /// into one tab do not attach them again and open each link twice.
        /// </summary>
        public bool WebViewEventsHooked { get; set; }
    }

    /// <summary>
    /// initialPath, when given, is loaded into the first tab once the form is shown; it may be a
    /// file, a ZIP or a folder.
    /// </summary>
    public MainForm(string? initialPath = null)
    {
        InitializeComponent();

        AllowDrop = true;
        DragEnter += MainForm_DragEnter;
        DragDrop += MainForm_DragDrop;

        // Extracted ZIP folders are kept until the window closes, since the preview and later
        // links may still read files from them.
        FormClosed += (_, _) => CleanupTempFolders();

        // The two open buttons load into whichever tab is selected at click time; the PDF button
        // exports that tab's HTML.
        openXmlButton.Click += async (_, _) => await ChooseAndLoadXmlAsync();
        openFolderButton.Click += async (_, _) => await ChooseAndLoadFolderAsync();
        exportPdfButton.Click += async (_, _) => await ExportPdfAsync();

        // The designer's tab is registered like any other, so loads and GetSelectedTabState treat
        // it the same way as link-opened tabs.
        var firstState = new XmlTabState { TabPage = tabXml, WebView = xmlWebView };
        _tabStates[tabXml] = firstState;

        // Switching tabs refreshes the window title, status, PDF button and the _current* fields
        // from the newly selected tab's state.
        tabs.SelectedIndexChanged += (_, _) => SyncUiToSelectedTab();

        // WebView2 needs an async init; do it when shown.
        Shown += async (_, _) =>
        {
            // An explicit path always wins; only without one is the working directory scanned.
            if (!string.IsNullOrWhiteSpace(initialPath))
            {
                await LoadAnyAsync(initialPath);
            }
            else
            {
                var cwd = Environment.CurrentDirectory;
                // Takes the first *.xml in the working directory for which LayoutHelpers reports a
                // stylesheet. XML files without one are passed over here, so a folder holding only
                // such files shows the idle status instead of a table view.
                var firstXml = Directory.EnumerateFiles(cwd, "*.xml")
                    .FirstOrDefault(x => LayoutHelpers.TryFindStylesheetPath(x, cwd) != null);
                if (firstXml != null)
                {
                    await LoadFromXmlAsync(firstXml);
                }
                else
                {
                    statusLabel.Text = "未読み込み（XMLを開く / フォルダを開く / ドラッグ&ドロップ）";
                }
            }
        };
    }

    // -------------------------
    // UI actions
    // -------------------------

    private async Task ChooseAndLoadXmlAsync()
    {
        // The default filter offers XML and ZIP together. A file of any other type chosen with the
        // last filter still goes through LoadAnyAsync, which falls back to the first XML in its
        // folder.
        using var dialog = new OpenFileDialog
        {
            Title = "XMLまたはZIPファイルを選択",
            Filter = "XML/ZIP (*.xml;*.zip)|*.xml;*.zip|XML (*.xml)|*.xml|ZIP (*.zip)|*.zip|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var path = dialog.FileName;
        await LoadAnyAsync(path);
    }

    private async Task ChooseAndLoadFolderAsync()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "XML/XLS/RDFが入っているフォルダを選択",
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // LayoutHelpers chooses the folder's XML. Unlike the folder branch of
        // LoadAnyIntoStateAsync, a miss here only shows a message and leaves the tab's status text
        // unchanged.
        var preferred = LayoutHelpers.TryFindPreferredXmlPath(dialog.SelectedPath);
        if (preferred == null)
        {
            _ = MessageBox.Show(this, "フォルダ内に .xml が見つかりませんでした。", "読み込み", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await LoadFromXmlAsync(preferred);
    }

    private void MainForm_DragEnter(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted; leaving Effect unset refuses any other data.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// async void because it is an event handler. Only the first dropped path is loaded, into the
    /// selected tab.
    /// </summary>
    private async void MainForm_DragDrop(object? sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files is null || files.Length == 0)
        {
            return;
        }

        var path = files[0];
        await LoadAnyAsync(path);
    }

    /// <summary>
    /// These wrappers target the selected tab; tabs opened from links bypass them and call the
    /// *IntoStateAsync methods with their own state.
    /// </summary>
    private async Task LoadAnyAsync(string path)
    {
        var state = GetSelectedTabState();
        await LoadAnyIntoStateAsync(state, path);
    }

    private async Task LoadFromXmlAsync(string xmlPath)
    {
        var state = GetSelectedTabState();
        await LoadFromXmlIntoStateAsync(state, xmlPath);
    }

    private async Task LoadFromZipAsync(string zipPath)
    {
        var state = GetSelectedTabState();
        await LoadFromZipIntoStateAsync(state, zipPath);
    }

    /// <summary>
    /// Renders one XML into the given tab. Each success path adds a base href and the link-click
    /// script, then stores the HTML in state.XmlHtml before navigating, so PDF export prints what
    /// the tab shows. Failures become an HTML-encoded exception dump instead of an exception thrown
    /// to the caller.
    /// </summary>
    private async Task LoadXmlPreviewAsync(XmlTabState state, string xmlPath)
    {
        // The folder serves both for the stylesheet lookup and as the base href, so relative links
        // and images in the output resolve next to the XML.
        var xmlFolder = Path.GetDirectoryName(xmlPath);

        if (IsKouseiXml(xmlPath))
        {
            try
            {
                var kouseiHtml = BuildKouseiIndexHtml(xmlPath);
                // The base tag goes in first, then the script before the closing body tag; both
                // helpers leave HTML alone if it already carries their marker.
                kouseiHtml = EnsureBaseHref(kouseiHtml, xmlFolder);
                kouseiHtml = InjectInternalLinkClickHandler(kouseiHtml);
                state.XmlHtml = kouseiHtml;
                // Awaited before NavigateToString because CoreWebView2 and the link handlers must
                // exist before the page loads.
                await EnsureTabWebViewAsync(state);
                state.WebView.NavigateToString(state.XmlHtml);
                return;
            }
            catch (Exception ex)
            {
                // The error pages in this branch and the transform branch skip the base href and
                // the click script; they only show the encoded exception text.
                state.XmlHtml = "<html><body><pre>構成情報(kousei.xml)の表示に失敗しました。\n\n" + WebUtility.HtmlEncode(ex.ToString()) + "</pre></body></html>";
                await EnsureTabWebViewAsync(state);
                state.WebView.NavigateToString(state.XmlHtml);
                return;
            }
        }

        // A null result means no stylesheet was found, which selects the table view.
        var xsl = LayoutHelpers.TryFindStylesheetPath(xmlPath, xmlFolder!);
        if (xsl == null)
        {
            string noXsl;
            try
            {
                // BuildXmlTableHtml throws on malformed XML or on a DOCTYPE; the message page then
                // still gets the base href and the script, like a normal result.
                noXsl = BuildXmlTableHtml(xmlPath);
            }
            catch (Exception ex)
            {
                noXsl = "<html><body><pre>XMLの読み込みに失敗しました。\n\n" + WebUtility.HtmlEncode(ex.ToString()) + "</pre></body></html>";
            }
            noXsl = EnsureBaseHref(noXsl, xmlFolder);
            noXsl = InjectInternalLinkClickHandler(noXsl);
            state.XmlHtml = noXsl;
            await EnsureTabWebViewAsync(state);
            state.WebView.NavigateToString(state.XmlHtml);
            return;
        }

        try
        {
            var html = LayoutHelpers.TransformXmlToHtml(xmlPath, xsl);
            html = EnsureBaseHref(html, xmlFolder);
            html = InjectInternalLinkClickHandler(html);
            state.XmlHtml = html;
            await EnsureTabWebViewAsync(state);
            state.WebView.NavigateToString(state.XmlHtml);
        }
        catch (Exception ex)
        {
            state.XmlHtml = "<html><body><pre>変換に失敗しました。\n\n" + WebUtility.HtmlEncode(ex.ToString()) + "</pre></body></html>";
            await EnsureTabWebViewAsync(state);
            state.WebView.NavigateToString(state.XmlHtml);
        }
    }

    /// <summary>
    /// Compares the file name only, ignoring case, so KOUSEI.XML in any folder also takes the index
    /// route.
    /// </summary>
    private static bool IsKouseiXml(string xmlPath)
    {
        return string.Equals(Path.GetFileName(xmlPath), "kousei.xml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a two-column table of every attribute and every leaf element with non-blank text,
    /// each keyed by a slash-separated path from the root. Values that look like file names become
    /// links through LinkOrEmpty, and output stops at 8000 rows with a warning paragraph.
    /// </summary>
    private static string BuildXmlTableHtml(string xmlPath)
    {
        // Builds an element's path by walking up to the root. A positional index is added only
        // when the parent has more than one child of that name. Example: in
        // <a><b/><b><c>x</c></b></a> the c element gives "a / b[2] / c"; c has no index because it
        // is alone under its b.
        string PathOf(XElement element)
        {
            var parts = new List<string>();
            var cur = element;
            while (cur != null)
            {
                var idx = 1;
                if (cur.Parent != null)
                {
                    // idx is one plus the number of earlier siblings with the same name, so the
                    // first of several gets 1.
                    idx = cur.Parent.Elements(cur.Name).TakeWhile(x => x != cur).Count() + 1;
                    var total = cur.Parent.Elements(cur.Name).Count();
                    parts.Add(total > 1 ? $"{cur.Name.LocalName}[{idx}]" : cur.Name.LocalName);
                }
                else
                {
                    parts.Add(cur.Name.LocalName);
                }

                // The root's Parent is null, which ends the walk; the document node itself is
                // never part of the path.
                cur = cur.Parent!;
            }

            parts.Reverse();
            return string.Join(" / ", parts);
        }

        XDocument doc;
        // DtdProcessing.Prohibit makes the reader throw on any DOCTYPE, so such documents reach
        // the caller's error page rather than being parsed.
        using (var fs = File.OpenRead(xmlPath))
        using (var reader = System.Xml.XmlReader.Create(
                   fs,
                   new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
        {
            doc = XDocument.Load(reader);
        }
        var root = doc.Root;
        if (root is null)
        {
            return "<html><body><pre>XMLの読み込みに失敗しました。\n\nXML: " + H(xmlPath) + "</pre></body></html>";
        }

        // The limit counts attribute rows and leaf rows together. It is checked before each
        // element and before each attribute, so the table never exceeds 8000 rows.
        const int maxRows = 8000;
        var rowCount = 0;
        var truncated = false;

        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\" />");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        sb.AppendLine($"<title>{H(Path.GetFileName(xmlPath))}</title>");
        sb.AppendLine(@"<style>
  :root { color-scheme: light; }
  body { font-family: ""Segoe UI"", ""Meiryo UI"", ""Meiryo"", sans-serif; margin: 0; background: #fafafa; color: #111; }
  header { background: linear-gradient(90deg, #6a1b9a, #8e24aa); color: white; padding: 18px 20px; }
  header h1 { margin: 0; font-size: 18px; font-weight: 700; }
  header .sub { margin-top: 6px; opacity: .95; font-size: 12px; }
  main { padding: 18px 20px 28px; max-width: 1100px; }
  .card { background: white; border: 1px solid #e5e5e5; border-radius: 10px; padding: 14px 14px; margin: 12px 0; box-shadow: 0 1px 2px rgba(0,0,0,.04); }
  .muted { color: #666; font-size: 12px; }
  table { width: 100%; border-collapse: collapse; font-size: 13px; }
  th, td { border-bottom: 1px solid #eee; padding: 8px 8px; vertical-align: top; }
  th { text-align: left; color: #444; font-weight: 600; background: #fcfcfc; }
  tr:hover td { background: #fafafa; }
  code { font-family: ui-monospace, SFMono-Regular, Menlo, Consolas, ""Liberation Mono"", monospace; font-size: 12px; }
  a { color: #1565c0; text-decoration: none; }
  a:hover { text-decoration: underline; }
  .warn { color: #b71c1c; font-weight: 600; }
</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine("<header>");
        sb.AppendLine("<h1>スタイルシートなしXML（表表示）</h1>");
        sb.AppendLine($"<div class=\"sub\">{H(Path.GetFileName(xmlPath))}</div>");
        sb.AppendLine("</header>");
        sb.AppendLine("<main>");
        sb.AppendLine("<div class=\"card\">");
        sb.AppendLine("<div class=\"muted\">葉要素（子要素を持たない項目）を「項目 / 値」として表示します。</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<div class=\"card\">");
        sb.AppendLine("<table>");
        sb.AppendLine("<thead><tr><th style=\"width:55%\">項目</th><th>値</th></tr></thead>");
        sb.AppendLine("<tbody>");

        // DescendantsAndSelf walks in document order starting at the root, so rows follow the
        // order of the file.
        foreach (var el in root.DescendantsAndSelf())
        {
            if (rowCount >= maxRows)
            {
                truncated = true;
                break;
            }

            // Attributes as rows (lightweight).
            foreach (var attr in el.Attributes())
            {
                if (rowCount >= maxRows)
                {
                    truncated = true;
                    break;
                }
                var key = PathOf(el) + " / @" + attr.Name.LocalName;
                sb.AppendLine($"<tr><td><code>{H(key)}</code></td><td>{LinkOrEmpty(attr.Value)}</td></tr>");
                rowCount++;
            }

            // Elements with child elements contribute only their attribute rows. A leaf's Value is
            // its text, and whitespace-only leaves are skipped.
            if (!el.HasElements)
            {
                var v = el.Value;
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var key = PathOf(el);
                    sb.AppendLine($"<tr><td><code>{H(key)}</code></td><td>{LinkOrEmpty(v)}</td></tr>");
                    rowCount++;
                }
            }
        }

        sb.AppendLine("</tbody></table>");
        if (truncated)
        {
            sb.AppendLine($"<p class=\"warn\">表示件数が多いため、先頭 {maxRows} 件で打ち切りました。</p>");
        }
        sb.AppendLine("</div>");
        sb.AppendLine("</main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the index page for kousei.xml: a summary card and a table with one row per 申請書属性情報
    /// element. The file column holds relative hrefs, which the base href resolves against
    /// kousei.xml's folder and the click script opens in a new tab. Its reader also prohibits DTDs.
    /// </summary>
    private static string BuildKouseiIndexHtml(string xmlPath)
    {
        // Match elements by local name so XML namespaces don't matter.
        IEnumerable<XElement> Desc(XContainer root, string localName) =>
            root.Descendants().Where(e => e.Name.LocalName == localName);

        XDocument doc;
        using (var reader = System.Xml.XmlReader.Create(
                   xmlPath,
                   new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
        {
            doc = XDocument.Load(reader, LoadOptions.None);
        }
        var teishutsu = Child(doc, "");
        var hozon = Child(doc, "");

        // Rows are collected first so the count header can be written before the table.
        var apps = new List<(string? Form, string? Version, string? Name, string? File)>();
        // Desc matches at any depth, so nested entries are listed too, in document order.
        foreach (var app in Desc(doc, "申請書属性情報"))
        {
            var form = Child(app, "");
            var version = Child(app, "");
            var name = Child(app, "");
            var file = Child(app, "");
            apps.Add((form, version, name, file));
        }

        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\" />");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        sb.AppendLine("<title>構成情報</title>");
        sb.AppendLine(@"<style>
  :root { color-scheme: light; }
  body { font-family: ""Segoe UI"", ""Meiryo UI"", ""Meiryo"", sans-serif; margin: 0; background: #fafafa; color: #111; }
  header { background: linear-gradient(90deg, #1e88e5, #42a5f5); color: white; padding: 18px 20px; }
  header h1 { margin: 0; font-size: 20px; font-weight: 700; }
  header .sub { margin-top: 6px; opacity: .95; font-size: 13px; }
  main { padding: 18px 20px 28px; max-width: 1000px; }
  .card { background: white; border: 1px solid #e5e5e5; border-radius: 10px; padding: 14px 14px; margin: 12px 0; box-shadow: 0 1px 2px rgba(0,0,0,.04); }
  .kvs { display: grid; grid-template-columns: 180px 1fr; gap: 8px 12px; font-size: 14px; }
  .kvs .k { color: #444; }
  .list { width: 100%; border-collapse: collapse; font-size: 14px; }
  .list th, .list td { border-bottom: 1px solid #eee; padding: 10px 8px; vertical-align: top; }
  .list th { text-align: left; color: #444; font-weight: 600; background: #fcfcfc; }
  a { color: #1565c0; text-decoration: none; }
  a:hover { text-decoration: underline; }
  .badge { display: inline-block; padding: 2px 8px; border-radius: 999px; background: #e3f2fd; color: #0d47a1; font-size: 12px; }
  .muted { color: #666; font-size: 12px; }
</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine("<header>");
        sb.AppendLine("<h1>構成情報（目次）</h1>");
        sb.AppendLine($"<div class=\"sub\">{H(Path.GetFileName(xmlPath))}</div>");
        sb.AppendLine("</header>");
        sb.AppendLine("<main>");

        sb.AppendLine("<div class=\"card\">");
        sb.AppendLine("<div class=\"kvs\">");
        sb.AppendLine($"<div class=\"k\">提出先</div><div class=\"v\">{H(teishutsu)} <span class=\"muted\">{H(hozon)}</span></div>");
        sb.AppendLine($"<div class=\"k\">保存場所</div><div class=\"v\">{H(Path.GetDirectoryName(xmlPath))}</div>");
        sb.AppendLine("</div></div>");

        sb.AppendLine("<div class=\"card\">");
        sb.AppendLine("<div style=\"display:flex;gap:10px;align-items:baseline;justify-content:space-between;\">");
        sb.AppendLine("<div><span class=\"badge\">申請書</span></div>");
        sb.AppendLine($"<div class=\"muted\">{apps.Count} 件</div>");
        sb.AppendLine("</div>");

        if (apps.Count == 0)
        {
            sb.AppendLine("<p class=\"muted\">申請書属性情報が見つかりませんでした。</p>");
        }
        else
        {
            sb.AppendLine("<table class=\"list\">");
            sb.AppendLine("<thead><tr><th style=\"width:40%\">名称</th><th style=\"width:20%\">様式</th><th>ファイル</th></tr></thead><tbody>");
            foreach (var a in apps)
            {
                // Example: Form "A" with Version "2" gives "A (v2)", and a blank Version gives
                // "A". A blank Form gives an empty cell even when a version exists.
                var formVersion = string.IsNullOrWhiteSpace(a.Form) ? "" : a.Form + (string.IsNullOrWhiteSpace(a.Version) ? "" : " (v" + a.Version + ")");
                // A missing file name shows a muted placeholder instead of an empty link.
                var fileLink = string.IsNullOrWhiteSpace(a.File) ? "<span class=\"muted\">(不明)</span>" : $"<a href=\"{H(a.File)}\">{H(a.File)}</a>";
                sb.AppendLine($"<tr><td>{H(a.Name)}</td><td>{H(formVersion)}</td><td>{fileLink}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }
        sb.AppendLine("</div>");

        sb.AppendLine("</main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the state of the selected tab, or of the first tab when nothing is selected. If the
    /// selected page was never registered, the first tab's state is returned and that tab is
    /// reselected, so the UI and the returned state agree.
    /// </summary>
    private XmlTabState GetSelectedTabState()
    {
        var page = tabs.SelectedTab ?? tabXml;
        if (_tabStates.TryGetValue(page, out var state))
        {
            return state;
        }

        var fallback = _tabStates[tabXml];
        tabs.SelectedTab = tabXml;
        return fallback;
    }

    /// <summary>
    /// Copies the selected tab's path and HTML into the _current* fields used by PDF export and
    /// refreshes the shared controls. Title and status are left as they were when the state's
    /// values are blank, so a tab with nothing loaded yet keeps the previous tab's text.
    /// </summary>
    private void SyncUiToSelectedTab()
    {
        var state = GetSelectedTabState();
        _currentXmlPath = state.XmlPath;
        _currentXmlHtml = state.XmlHtml;

        // Export is enabled by the path alone. The HTML may still be null while rendering, in
        // which case ExportPdfAsync prints a placeholder page.
        exportPdfButton.Enabled = state.XmlPath != null;
        if (!string.IsNullOrWhiteSpace(state.XmlPath))
        {
            Text = "XML/XLS/RDF Viewer - " + Path.GetFileName(state.XmlPath);
        }

        if (!string.IsNullOrWhiteSpace(state.StatusText))
        {
            statusLabel.Text = state.StatusText;
        }
    }

    /// <summary>
    /// Initialises the tab's WebView2 and attaches its three event handlers once. Each handler
    /// captures this state, so relative links resolve against the folder of the XML shown in the
    /// tab that raised the event.
    /// </summary>
    private async Task EnsureTabWebViewAsync(XmlTabState state)
    {
        await state.WebView.EnsureCoreWebView2Async();
        if (state.WebViewEventsHooked)
        {
            return;
        }

        state.WebViewEventsHooked = true;
        var core = state.WebView.CoreWebView2;
        core.NewWindowRequested += (_, e)
            => OnWebViewNewWindowRequested(state, e);
        core.NavigationStarting += (_, e)
            => OnWebViewNavigationStarting(state, e);
        core.WebMessageReceived += (_, e)
            => OnWebViewMessageReceived(state, e);
    }

    /// <summary>
    /// Handles requests to open a new window. Internal targets (.xml, .zip or a folder) open in a
    /// new tab. Any other non-blank URI is marked handled, so WebView2 never opens its own popup,
    /// and only http, https, mailto and tel are passed to the shell. A blank URI is left to
    /// WebView2's default handling.
    /// </summary>
    private void OnWebViewNewWindowRequested(XmlTabState sourceState, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var uri = e.Uri;
        if (TryResolveInternalPath(uri, sourceState, out var resolvedPath))
        {
            e.Handled = true;
            // BeginInvoke posts the tab creation to the UI message loop, so it runs after this
            // WebView2 event handler returns rather than inside it.
            _ = BeginInvoke(new Action(async () => await OpenInNewTabAsync(resolvedPath)));
            return;
        }

        if (!string.IsNullOrWhiteSpace(uri))
        {
            e.Handled = true;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var externalUri) || !IsExternalLinkScheme(externalUri.Scheme))
            {
                return;
            }

            try
            {
                // Shell launch failures are swallowed, so a link with no registered handler simply
                // does nothing.
                _ = Process.Start(new ProcessStartInfo(externalUri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private static bool IsExternalLinkScheme(string scheme)
    {
        return string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
               || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               || string.Equals(scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase)
               || string.Equals(scheme, "tel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cancels in-page navigation to an internal target and opens it in a new tab instead, so the
    /// current tab keeps its document. Non-file absolute URIs pass through untouched.
    /// </summary>
    private void OnWebViewNavigationStarting(XmlTabState sourceState, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!TryResolveInternalPath(e.Uri, sourceState, out var resolvedPath))
        {
            return;
        }

        e.Cancel = true;
        _ = BeginInvoke(new Action(async () => await OpenInNewTabAsync(resolvedPath)));
    }

    /// <summary>
    /// Receives the hrefs posted by the injected click script. These are raw attribute values and
    /// often relative, which is why TryResolveInternalPath keeps a relative-path branch. Non-string
    /// messages make TryGetWebMessageAsString throw and are ignored.
    /// </summary>
    private void OnWebViewMessageReceived(XmlTabState sourceState, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try
        {
            message = e.TryGetWebMessageAsString();
        }
        catch
        {
            return;
        }

        if (TryResolveInternalPath(message, sourceState, out var resolvedPath))
        {
            _ = BeginInvoke(new Action(async () => await OpenInNewTabAsync(resolvedPath)));
        }
    }

    /// <summary>
    /// Turns a URI or href into a local path and reports whether it is a folder or a .xml or .zip
    /// path. Absolute URIs count only with the file scheme. Relative ones are unescaped and joined
    /// to the folder of the source tab's XML, or to the working directory when the tab has none.
    /// Example: a tab showing C:\docs\kousei.xml with href "sub/a%20b.xml" gives C:\docs\sub\a
    /// b.xml.
    /// </summary>
    private bool TryResolveInternalPath(string uri, XmlTabState sourceState, out string resolvedPath)
    {
        resolvedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(uri))
        {
            return false;
        }

        if (Uri.TryCreate(uri, UriKind.Absolute, out var absoluteUri))
        {
            if (!string.Equals(absoluteUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return IsSupportedInternalTarget(absoluteUri.LocalPath, out resolvedPath);
        }

        if (!Uri.TryCreate(uri, UriKind.Relative, out var relativeUri))
        {
            return false;
        }

        var baseFolder = Environment.CurrentDirectory;
        if (!string.IsNullOrWhiteSpace(sourceState.XmlPath))
        {
            baseFolder = Path.GetDirectoryName(sourceState.XmlPath)!;
        }

        // GetFullPath collapses "..", so "../x.xml" from a tab in C:\docs\in resolves to
        // C:\docs\x.xml.
        var combined = Path.GetFullPath(Path.Combine(baseFolder, Uri.UnescapeDataString(relativeUri.ToString())));
        return IsSupportedInternalTarget(combined, out resolvedPath);
    }

    /// <summary>
    /// An existing folder qualifies whatever its name. A file qualifies by extension alone, without
    /// an existence check, so a missing target still opens a tab, where LoadAnyIntoStateAsync
    /// reports it. resolvedPath is set even when false is returned.
    /// </summary>
    private static bool IsSupportedInternalTarget(string path, out string resolvedPath)
    {
        resolvedPath = path;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (Directory.Exists(path))
        {
            return true;
        }

        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase)
               || string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a tab with its own WebView2 and state, then loads the path into that state. The
    /// state is registered before the page is added and selected, because selecting raises
    /// SelectedIndexChanged and SyncUiToSelectedTab looks the page up in _tabStates.
    /// </summary>
    private async Task OpenInNewTabAsync(string path)
    {
        var page = new TabPage(Path.GetFileName(path))
        {
            UseVisualStyleBackColor = true
        };

        var webView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            AllowExternalDrop = false,
            DefaultBackgroundColor = Color.White
        };
        page.Controls.Add(webView);

        var state = new XmlTabState
        {
            TabPage = page,
            WebView = webView
        };
        _tabStates[page] = state;
        tabs.TabPages.Add(page);
        tabs.SelectedTab = page;
        await LoadAnyIntoStateAsync(state, path);
    }

    /// <summary>
    /// Dispatches on what the path is. A folder loads the XML that LayoutHelpers prefers, a missing
    /// path is reported, .zip is extracted first, and .xml loads directly. Any other existing file
    /// loads the first *.xml enumerated in its folder; if there is none, nothing changes and no
    /// message appears.
    /// </summary>
    private async Task LoadAnyIntoStateAsync(XmlTabState state, string path)
    {
        if (Directory.Exists(path))
        {
            var preferred = LayoutHelpers.TryFindPreferredXmlPath(path);
            if (preferred == null)
            {
                state.StatusText = "フォルダ内に .xml が見つかりませんでした。";
                SyncUiToSelectedTab();
                _ = MessageBox.Show(this, "フォルダ内に .xml が見つかりませんでした。", "読み込み", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await LoadFromXmlIntoStateAsync(state, preferred);
            return;
        }

        if (!File.Exists(path))
        {
            state.StatusText = "ファイルが見つかりません: " + path;
            // Shared controls are touched only when this tab is selected, because a link-opened
            // tab may load while another tab is in front.
            if (tabs.SelectedTab == state.TabPage)
            {
                statusLabel.Text = state.StatusText;
                SyncUiToSelectedTab();
            }
            _ = MessageBox.Show(this, state.StatusText, "読み込み", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var ext = Path.GetExtension(path);
        if (string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
        {
            await LoadFromZipIntoStateAsync(state, path);
            return;
        }

        if (string.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase))
        {
            await LoadFromXmlIntoStateAsync(state, path);
            return;
        }

        // Best-effort: load the first XML in the same folder.
        var folder = Path.GetDirectoryName(path)!;
        var candidate = Directory.EnumerateFiles(folder, "*.xml").FirstOrDefault();
        if (candidate != null)
        {
            await LoadFromXmlIntoStateAsync(state, candidate);
        }
    }

    /// <summary>
    /// Records the path and status before rendering, so the tab caption, window title and PDF
    /// button update at once. Selection is checked again after the await because the user can
    /// switch tabs while rendering; the final sync pushes the new HTML into _currentXmlHtml.
    /// </summary>
    private async Task LoadFromXmlIntoStateAsync(XmlTabState state, string xmlPath)
    {
        state.XmlPath = xmlPath;
        state.StatusText = "読み込み: " + Path.GetFileName(xmlPath);
        state.TabPage.Text = Path.GetFileName(xmlPath);
        if (tabs.SelectedTab == state.TabPage)
        {
            Text = "XML/XLS/RDF Viewer - " + Path.GetFileName(xmlPath);
            statusLabel.Text = state.StatusText;
            exportPdfButton.Enabled = true;
        }

        await LoadXmlPreviewAsync(state, xmlPath);
        if (tabs.SelectedTab == state.TabPage)
        {
            SyncUiToSelectedTab();
        }
    }

    /// <summary>
    /// Extracts the ZIP through LayoutHelpers, then loads the XML it reports. For the selected tab,
    /// PDF export is disabled during extraction and re-enabled by the XML load. Any exception from
    /// extraction or loading ends in a failure status and a message box instead of propagating.
    /// </summary>
    private async Task LoadFromZipIntoStateAsync(XmlTabState state, string zipPath)
    {
        try
        {
            state.StatusText = "ZIPを展開中: " + Path.GetFileName(zipPath);
            if (tabs.SelectedTab == state.TabPage)
            {
                statusLabel.Text = state.StatusText;
                exportPdfButton.Enabled = false;
            }
            var extracted = LayoutHelpers.ExtractZipToTemp(zipPath, 262144000L);
            _tempExtractedFolders.Add(extracted.ExtractedFolder);

            if (string.IsNullOrWhiteSpace(extracted.XmlPath) || !File.Exists(extracted.XmlPath))
            {
                state.StatusText = "ZIP内にXMLが見つかりませんでした";
                if (tabs.SelectedTab == state.TabPage)
                {
                    statusLabel.Text = state.StatusText;
                }
                _ = MessageBox.Show(this, "ZIP内に .xml が見つかりませんでした。", "読み込み", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            state.StatusText = "読み込み: " + Path.GetFileName(extracted.XmlPath) + "（ZIP）";
            await LoadFromXmlIntoStateAsync(state, extracted.XmlPath);
            // LoadFromXmlIntoStateAsync overwrote the status with the plain file-name form, so the
            // ZIP marker is restored and pushed to the label.
            state.StatusText = "読み込み: " + Path.GetFileName(extracted.XmlPath) + "（ZIP）";
            if (tabs.SelectedTab == state.TabPage)
            {
                statusLabel.Text = state.StatusText;
                SyncUiToSelectedTab();
            }
        }
        catch (Exception ex)
        {
            state.StatusText = "ZIP読み込み失敗";
            if (tabs.SelectedTab == state.TabPage)
            {
                statusLabel.Text = state.StatusText;
            }
            _ = MessageBox.Show(this, ex.Message, "ZIP読み込み", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string EnsureBaseHref(string html, string baseFolderPath)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return html;
        }

        if (html.Contains("<base", StringComparison.OrdinalIgnoreCase))
        {
            return html;
        }

        string folder = baseFolderPath;
        // Without the trailing separator the Uri would name the folder as a file, and relative
        // links would resolve against its parent.
        if (!Path.EndsInDirectorySeparator(folder))
        {
            folder += Path.DirectorySeparatorChar;
        }

        var baseUri = new Uri(folder).AbsoluteUri;
        var baseUriHtmlAttr = WebUtility.HtmlEncode(baseUri);
        var baseTag = "<base href=\"" + baseUriHtmlAttr + "\" />";

        // 1) Insert into <head> (preferred)
        var headIndex = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        if (headIndex >= 0)
        {
            // Searches for the first '>' after "<head", so any attributes on the head tag are
            // kept.
            var headEnd = html.IndexOf('>', headIndex);
            if (headEnd >= 0)
            {
                return html.Insert(headEnd + 1, baseTag);
            }
        }

        // 2) Create a <head> after <html>
        var htmlIndex = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
        if (htmlIndex >= 0)
        {
            var htmlEnd = html.IndexOf('>', htmlIndex);
            if (htmlEnd >= 0)
            {
                return html.Insert(htmlEnd + 1, "<head>" + baseTag + "</head>");
            }
        }

        // 3) Last resort: wrap output
        return "<html><head>" + baseTag + "</head><body>" + html + "</body></html>";
    }

    /// <summary>
    /// Adds a script, at most once per document thanks to its id marker, that intercepts clicks on
    /// links ending in .xml or .zip (optionally followed by ? or #), excluding http, https, mailto
    /// and tel links. It cancels the click and posts the raw href to the host, where
    /// OnWebViewMessageReceived opens it in a new tab. The listener uses the capture phase, so it
    /// sees clicks before the page's own handlers.
    /// </summary>
    private static string InjectInternalLinkClickHandler(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return html;
        }

        if (html.Contains("xmlxlsrdfviewer_internal_link_handler", StringComparison.OrdinalIgnoreCase))
        {
            return html;
        }

        const string script = @"<script id=""xmlxlsrdfviewer_internal_link_handler"">
(() => {
  const isInternalTarget = (href) => {
    if (!href) return false;
    const lower = href.toLowerCase();
    if (lower.startsWith(""http:"") || lower.startsWith(""https:"") || lower.startsWith(""mailto:"") || lower.startsWith(""tel:"")) return false;
    return /\.xml($|[?#])/.test(lower) || /\.zip($|[?#])/.test(lower);
  };

  document.addEventListener(""click"", (ev) => {
    const a = ev.target?.closest?.(""a"");
    if (!a) return;
    const href = a.getAttribute(""href"") || a.href;
    if (!isInternalTarget(href)) return;
    ev.preventDefault();
    try { window.chrome?.webview?.postMessage(href); } catch {}
  }, true);
})();
</script>";

        // Inserted before the last closing body tag, so the script runs after the body is parsed;
        // without that tag it is simply appended.
        var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyEnd >= 0)
        {
            return html.Insert(bodyEnd, script);
        }

        return html + script;
    }

    /// <summary>
    /// Exports the selected tab's HTML as captured at click time. The default output uses the XML's
    /// folder and name with .pdf, so C:\docs\a.xml suggests C:\docs\a.pdf. PdfExportDialog gets a
    /// callback that prints that HTML with the chosen options. The button is disabled and
    /// relabelled while the dialog is open, and restored in finally even when the dialog throws.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        if (_currentXmlPath is null)
        {
            _ = MessageBox.Show(this, "先にXMLを読み込んでください。", "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var folder = Path.GetDirectoryName(_currentXmlPath)!;
        var pdfPath = Path.GetFileNameWithoutExtension(_currentXmlPath) + ".pdf";
        // HTML can be null when a path is set but rendering has not finished; a short text page is
        // printed then.
        var html = _currentXmlHtml ?? HtmlFromText("(XML未変換)");

        try
        {
            exportPdfButton.Enabled = false;
            exportPdfButton.Text = "PDF出力中...";
            using var dialog = new PdfExportDialog(folder, pdfPath, async (outputPath, options) =>
            {
                await PrintHtmlToPdfAsync(html, outputPath, options);
            });
            _ = dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            exportPdfButton.Enabled = true;
            exportPdfButton.Text = "PDF出力";
        }
    }

    /// <summary>
    /// Deletes each recorded extraction folder once, comparing names without regard to case.
    /// Folders that are already gone are skipped, and the list is emptied afterwards.
    /// </summary>
    private void CleanupTempFolders()
    {
        foreach (var folder in _tempExtractedFolders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }

        _tempExtractedFolders.Clear();
    }

    /// <summary>
    /// Renders html in the hidden WebView2 and writes the PDF. The completion handler is attached
    /// before NavigateToString so the event cannot be missed, and it removes itself so later prints
    /// start clean. A failed navigation throws, and WaitAsync throws TimeoutException after 15
    /// seconds. Null print settings select WebView2's defaults. A false print result throws, and
    /// every exception here reaches the dialog's callback.
    /// </summary>
    private async Task PrintHtmlToPdfAsync(string html, string pdfPath, PdfPrintOptions options)
    {
        var webView = await GetPdfWebViewAsync();

        await webView.EnsureCoreWebView2Async();

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // NavigationCompleted handler.
        var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            webView.NavigationCompleted -= OnNavigationCompleted;
            _ = navTcs.TrySetResult(e.IsSuccess);
        }

        webView.NavigationCompleted += OnNavigationCompleted;
        webView.NavigateToString(html);

        if (!await navTcs.Task.WaitAsync(TimeSpan.FromSeconds(15)))
        {
            throw new InvalidOperationException("HTMLの読み込みに失敗しました。");
        }

        // Allow CSS/fonts/layout to settle before PDF rendering.
        await WaitForLayoutAsync(webView);

        var settings = await TryCreatePrintSettingsAsync(webView, options);
        var ok = settings is null
            ? await webView.CoreWebView2.PrintToPdfAsync(pdfPath)
            : await webView.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
        if (!ok)
        {
            throw new InvalidOperationException("PDF出力に失敗しました。");
        }
    }

    /// <summary>
    /// Runs a page script that waits for document.fonts.ready and two animation frames; any script
    /// failure is swallowed, so printing goes on regardless.
    /// </summary>
    private static async Task WaitForLayoutAsync(Microsoft.Web.WebView2.WinForms.WebView2 webView)
    {
        try
        {
            await webView.CoreWebView2.ExecuteScriptAsync(@"(async () => {
  try {
    // Wait for fonts (if supported) and a couple of frames for layout.
    if (document.fonts && document.fonts.ready) { await document.fonts.ready; }
  } catch {}
  await new Promise(r => requestAnimationFrame(() => r(true)));
  await new Promise(r => requestAnimationFrame(() => r(true)));
  return true;
})()");
        }
        catch
        {
            // If script execution fails, continue with best-effort PDF output.
        }
    }

    /// <summary>
    /// Used when both page size and orientation are Auto. Measures the widest of the document and
    /// body scroll and client widths and converts CSS pixels to inches at 96 per inch. For every
    /// sheet and orientation it computes a scale that fits that width into the page minus 0.8 inch,
    /// clamped to 0.1..1.0. Any failure or non-positive width returns null, so defaults apply.
    /// </summary>
    private static async Task<CoreWebView2PrintSettings?> TryCreateAutoPrintSettingsAsync(Microsoft.Web.WebView2.WinForms.WebView2 webView)
    {
        try
        {
            var metrics = await webView.CoreWebView2.ExecuteScriptAsync(@"(() => {
  const de = document.documentElement;
  const b = document.body;
  const w = Math.max(de?.scrollWidth || 0, de?.clientWidth || 0, b?.scrollWidth || 0, b?.clientWidth || 0);
  const h = Math.max(de?.scrollHeight || 0, de?.clientHeight || 0, b?.scrollHeight || 0, b?.clientHeight || 0);
  return { w, h };
})()");
            using var json = System.Text.Json.JsonDocument.Parse(metrics);
            var root = json.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            if (!root.TryGetProperty("w", out var widthEl) || widthEl.ValueKind != System.Text.Json.JsonValueKind.Number)
            {
                return null;
            }

            var widthCssPx = widthEl.GetDouble();
            if (widthCssPx <= 0)
            {
                return null;
            }

            // Convert CSS px to physical inches (CSS px is 1/96 inch)
            var widthIn = widthCssPx / 96.0;

            // Choose the page size and orientation giving the largest scale, then the smallest page
            // (with a 0.4in margin on both sides, prefer portrait).
            var candidates = new[]
            {
                (Name: "A4", Portrait: 8.2677, Landscape: 11.6929),
                (Name: "B5", Portrait: 7.1654, Landscape: 10.1181),
                (Name: "B4", Portrait: 9.8425, Landscape: 13.8976),
                (Name: "A3", Portrait: 11.6929, Landscape: 16.5354),
                (Name: "Letter", Portrait: 8.5, Landscape: 11.0),
                (Name: "Legal", Portrait: 8.5, Landscape: 14.0)
            };

            // Example: 1100 px is about 11.46 in. A4 portrait fits 7.47 in (scale 0.65) and A4
            // landscape 10.89 in (0.95). B4, A3 and Legal landscape all reach 1.0, and Legal wins
            // as the smallest of those sheets. At 600 px (6.25 in) every sheet reaches 1.0, and B5
            // portrait wins as the smallest sheet, tried in portrait first.
            var best = (Scale: 0.0, Width: 0.0, Height: 0.0, Land: false);
            var bestArea = double.MaxValue;
            foreach (var c in candidates)
            {
                foreach (var land in new[] { false, true })
                {
                    var page = land ? c.Landscape : c.Portrait;
                    var contentMax = Math.Max(1, page - 0.8);
                    // Math.Max(1, ...) keeps the printable width at least one inch on any sheet.
                    var rawScale = Math.Min(1.0, contentMax / widthIn);
                    rawScale = Math.Max(0.1, rawScale);
                    var area = c.Portrait * c.Landscape;
                    if (rawScale > best.Scale + 0.0001 || (Math.Abs(rawScale - best.Scale) <= 0.0001 && area < bestArea))
                    {
                        // Width and Height stay the portrait dimensions; landscape is expressed
                        // only through Orientation.
                        best = (rawScale, c.Portrait, c.Landscape, land);
                        bestArea = area;
                    }
                }
            }

            var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;

            // About 1cm margins (0.4 inch)
            settings.MarginTop = 0.4;
            settings.MarginBottom = 0.4;
            settings.MarginLeft = 0.4;
            settings.MarginRight = 0.4;

            // Apply chosen page size (stored in inches)
            settings.ScaleFactor = best.Scale;
            settings.PageWidth = best.Width;
            settings.PageHeight = best.Height;
            settings.Orientation = best.Land ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;

            return settings;
        }
        catch
        {
            // Fall back to WebView2 defaults if printer/PDF settings aren't supported on this system.
            return null;
        }
    }

    /// <summary>
    /// Builds settings when the user fixed a size or an orientation; an Auto size with a fixed
    /// orientation uses A4. With a fixed size and Auto orientation, landscape is chosen only when
    /// it gives a strictly larger scale. Example: A4 with 900 px content (9.375 in) gives 0.80 in
    /// portrait against 1.0 in landscape, so it prints landscape at scale 1.0. The same 0.8-inch
    /// allowance and 0.1..1.0 clamp apply as on the automatic path.
    /// </summary>
    private static async Task<CoreWebView2PrintSettings?> TryCreatePrintSettingsAsync(
        Microsoft.Web.WebView2.WinForms.WebView2 webView,
        PdfPrintOptions options)
    {
        if (options.PageSize == PdfPageSizeOption.Auto && options.Orientation == PdfOrientationOption.Auto)
        {
            return await TryCreateAutoPrintSettingsAsync(webView);
        }

        // A null page means the size option is Auto.
        var page = options.PageSize == PdfPageSizeOption.Auto ? ((double Width, double Height)?)null : GetPageSizeInches(options.PageSize);
        try
        {
            // Estimate required scale when page content is wider than one page.
            var pageContentWidthPx = await GetContentWidthPxAsync(webView);
            // A zero or negative width, including a script result that is not a number, returns
            // null and falls back to the default print overload.
            if (pageContentWidthPx <= 0)
            {
                return null;
            }

            var widthInInches = pageContentWidthPx / 96.0;
            var pageSize = page ?? GetPageSizeInches(PdfPageSizeOption.A4);

            // Auto maps to portrait here and may be overridden by the comparison below.
            var useLandscape = options.Orientation switch
            {
                PdfOrientationOption.Landscape => true,
                PdfOrientationOption.Portrait => false,
                _ => false
            };

            if (options.Orientation == PdfOrientationOption.Auto && page != null)
            {
                var portraitPage = GetPageSizeInches(options.PageSize);
                var contentMaxPortrait = Math.Max(1, portraitPage.Width - 0.8);
                var contentMaxLandscape = Math.Max(1, portraitPage.Height - 0.8);
                var portraitScale = Math.Min(1.0, contentMaxPortrait / widthInInches);
                var landscapeScale = Math.Min(1.0, contentMaxLandscape / widthInInches);
                useLandscape = landscapeScale > portraitScale;
            }

            var width = pageSize.Width;
            var height = pageSize.Height;
            // In landscape the sheet's long side becomes the printable width.
            var contentMax = Math.Max(1, (useLandscape ? height : width) - 0.8);
            var rawScale = Math.Min(1.0, contentMax / widthInInches);
            rawScale = Math.Max(0.1, rawScale);

            var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.MarginTop = 0.4;
            settings.MarginBottom = 0.4;
            settings.MarginLeft = 0.4;
            settings.MarginRight = 0.4;
            settings.ScaleFactor = rawScale;
            settings.PageWidth = width;
            settings.PageHeight = height;
            settings.Orientation = useLandscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            return settings;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sheet sizes in inches, portrait width first; any unlisted option, including Auto, maps to
    /// A4.
    /// </summary>
    private static (double Width, double Height) GetPageSizeInches(PdfPageSizeOption pageSize)
    {
        return pageSize switch
        {
            PdfPageSizeOption.A4 => (8.2677, 11.6929),
            PdfPageSizeOption.A3 => (11.6929, 16.5354),
            PdfPageSizeOption.B5 => (7.1654, 10.1181),
            PdfPageSizeOption.B4 => (9.8425, 13.8976),
            PdfPageSizeOption.Letter => (8.5, 11.0),
            PdfPageSizeOption.Legal => (8.5, 14.0),
            _ => (8.2677, 11.6929),
        };
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script result as JSON, so a plain number parses directly and
    /// anything else gives 0.
    /// </summary>
    private static async Task<double> GetContentWidthPxAsync(Microsoft.Web.WebView2.WinForms.WebView2 webView)
    {
        var metrics = await webView.CoreWebView2.ExecuteScriptAsync(@"(() => {
  const de = document.documentElement;
  const b = document.body;
  return Math.max(de?.scrollWidth || 0, de?.clientWidth || 0, b?.scrollWidth || 0, b?.clientWidth || 0);
})()");
        using var json = System.Text.Json.JsonDocument.Parse(metrics);
        return json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Number
            ? json.RootElement.GetDouble()
            : 0;
    }

    /// <summary>
    /// Created once and reused for every export. It is invisible, 1x1 and placed far off-screen,
    /// but it is still added to the form's controls and initialised before use.
    /// </summary>
    private async Task<Microsoft.Web.WebView2.WinForms.WebView2> GetPdfWebViewAsync()
    {
        if (_pdfWebView != null)
        {
            return _pdfWebView;
        }

        // Hidden printing surface: not added to any tab, and separate from the visible preview control.
        _pdfWebView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Visible = false,
            Size = new System.Drawing.Size(1, 1),
            Location = new System.Drawing.Point(-10000, -10000),
            DefaultBackgroundColor = Color.White,
        };

        this.Controls.Add(_pdfWebView);
        await _pdfWebView.EnsureCoreWebView2Async();
        return _pdfWebView;
    }

    /// <summary>
    /// Wraps plain text in an encoded, wrapping pre block; null gives an empty page.
    /// </summary>
    private static string HtmlFromText(string text)
    {
        var html = WebUtility.HtmlEncode(text ?? "");
        return "<html><head><meta charset=\"utf-8\"/></head><body><pre style=\"white-space:pre-wrap;\">" + html + "</pre></body></html>";
    }

    /// <summary>
    /// Disposes the designer components; the WebView2 controls, the hidden one included, are
    /// children in Controls and go with the base form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: a split with a fixed 360-pixel left panel holding the title, three buttons,
    /// hint and status rows, and a tab control on the right holding the first WebView2 tab. The PDF
    /// button starts disabled until an XML is loaded.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(MainForm));
        this.mainSplit = new System.Windows.Forms.SplitContainer();
        this.leftLayout = new System.Windows.Forms.TableLayoutPanel();
        this.appTitleLabel = new System.Windows.Forms.Label();
        this.buttonPanel = new System.Windows.Forms.TableLayoutPanel();
        this.openXmlButton = new System.Windows.Forms.Button();
        this.openFolderButton = new System.Windows.Forms.Button();
        this.exportPdfButton = new System.Windows.Forms.Button();
        this.hintLabel = new System.Windows.Forms.Label();
        this.statusLabel = new System.Windows.Forms.Label();

        this.tabs = new System.Windows.Forms.TabControl();
        this.tabXml = new System.Windows.Forms.TabPage();

        // Visible preview control (tab only)
        this.xmlWebView = new Microsoft.Web.WebView2.WinForms.WebView2();

        ((System.ComponentModel.ISupportInitialize)(this.mainSplit)).BeginInit();
        this.mainSplit.Panel1.SuspendLayout();
        this.mainSplit.Panel2.SuspendLayout();
        this.mainSplit.SuspendLayout();
        this.leftLayout.SuspendLayout();
        this.buttonPanel.SuspendLayout();
        this.tabs.SuspendLayout();
        this.tabXml.SuspendLayout();

        ((System.ComponentModel.ISupportInitialize)(this.xmlWebView)).BeginInit();
        this.SuspendLayout();

        // 
        // mainSplit
        // 
        this.mainSplit.Dock = System.Windows.Forms.DockStyle.Fill;
        this.mainSplit.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
        this.mainSplit.Location = new System.Drawing.Point(0, 0);
        this.mainSplit.Name = "mainSplit";
        this.mainSplit.Panel1.Controls.Add(this.leftLayout);
        this.mainSplit.Panel2.Controls.Add(this.tabs);
        this.mainSplit.Size = new System.Drawing.Size(1200, 800);
        this.mainSplit.SplitterDistance = 360;
        this.mainSplit.TabIndex = 0;
        

        // 
        // leftLayout
        // 
        this.leftLayout.ColumnCount = 1;
        this.leftLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.leftLayout.Controls.Add(this.appTitleLabel, 0, 0);
        this.leftLayout.Controls.Add(this.buttonPanel, 0, 1);
        this.leftLayout.Controls.Add(this.hintLabel, 0, 2);
        this.leftLayout.Controls.Add(this.statusLabel, 0, 3);
        this.leftLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        this.leftLayout.Location = new System.Drawing.Point(0, 0);
        this.leftLayout.Name = "leftLayout";
        this.leftLayout.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        this.leftLayout.RowCount = 4;
        this.leftLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72F));
        this.leftLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 260F));
        this.leftLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.leftLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 58F));
        this.leftLayout.Size = new System.Drawing.Size(360, 800);
        this.leftLayout.TabIndex = 0;
        

        // 
        // appTitleLabel
        // 
        this.appTitleLabel.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
        this.appTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.appTitleLabel.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.appTitleLabel.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
        this.appTitleLabel.Location = new System.Drawing.Point(15, 10);
        this.appTitleLabel.Name = "appTitleLabel";
        this.appTitleLabel.Size = new System.Drawing.Size(330, 72);
        this.appTitleLabel.TabIndex = 0;
        this.appTitleLabel.Text = "かんたんビューア";
        this.appTitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        

        // 
        // buttonPanel
        // 
        this.buttonPanel.ColumnCount = 1;
        this.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.buttonPanel.Controls.Add(this.openXmlButton, 0, 0);
        this.buttonPanel.Controls.Add(this.openFolderButton, 0, 1);
        this.buttonPanel.Controls.Add(this.exportPdfButton, 0, 2);
        this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.buttonPanel.Location = new System.Drawing.Point(15, 85);
        this.buttonPanel.Name = "buttonPanel";
        this.buttonPanel.RowCount = 3;
        this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
        this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
        this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
        this.buttonPanel.Size = new System.Drawing.Size(330, 254);
        this.buttonPanel.TabIndex = 0;

        // 
        // openXmlButton
        // 
        this.openXmlButton.BackColor = System.Drawing.Color.FromArgb(25, 118, 210);
        this.openXmlButton.Dock = System.Windows.Forms.DockStyle.Fill;
        this.openXmlButton.FlatAppearance.BorderSize = 0;
        this.openXmlButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(17, 88, 160);
        this.openXmlButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(33, 150, 243);
        this.openXmlButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.openXmlButton.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.openXmlButton.ForeColor = System.Drawing.Color.White;
        this.openXmlButton.Location = new System.Drawing.Point(0, 0);
        this.openXmlButton.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
        this.openXmlButton.Name = "openXmlButton";
        this.openXmlButton.Size = new System.Drawing.Size(330, 66);
        this.openXmlButton.TabIndex = 0;
        this.openXmlButton.Text = "zipかXMLを開く";
        this.openXmlButton.UseVisualStyleBackColor = true;

        // 
        // openFolderButton
        // 
        this.openFolderButton.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
        this.openFolderButton.Dock = System.Windows.Forms.DockStyle.Fill;
        this.openFolderButton.FlatAppearance.BorderSize = 0;
        this.openFolderButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(27, 94, 32);
        this.openFolderButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(67, 160, 71);
        this.openFolderButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.openFolderButton.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.openFolderButton.ForeColor = System.Drawing.Color.White;
        this.openFolderButton.Location = new System.Drawing.Point(0, 78);
        this.openFolderButton.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
        this.openFolderButton.Name = "openFolderButton";
        this.openFolderButton.Size = new System.Drawing.Size(330, 66);
        this.openFolderButton.TabIndex = 1;
        this.openFolderButton.Text = "フォルダを開く";
        this.openFolderButton.UseVisualStyleBackColor = true;

        // 
        // exportPdfButton
        // 
        this.exportPdfButton.BackColor = System.Drawing.Color.FromArgb(106, 27, 154);
        this.exportPdfButton.Dock = System.Windows.Forms.DockStyle.Fill;
        this.exportPdfButton.Enabled = false;
        this.exportPdfButton.FlatAppearance.BorderSize = 0;
        this.exportPdfButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(74, 20, 140);
        this.exportPdfButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(123, 31, 162);
        this.exportPdfButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.exportPdfButton.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.exportPdfButton.ForeColor = System.Drawing.Color.White;
        this.exportPdfButton.Location = new System.Drawing.Point(3, 159);
        this.exportPdfButton.Name = "exportPdfButton";
        this.exportPdfButton.Size = new System.Drawing.Size(324, 92);
        this.exportPdfButton.TabIndex = 2;
        this.exportPdfButton.Text = "PDF出力";
        this.exportPdfButton.UseVisualStyleBackColor = true;

        // 
        // hintLabel
        // 
        this.hintLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.hintLabel.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.hintLabel.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
        this.hintLabel.Location = new System.Drawing.Point(15, 342);
        this.hintLabel.Name = "hintLabel";
        this.hintLabel.Padding = new System.Windows.Forms.Padding(2, 10, 2, 10);
        this.hintLabel.Size = new System.Drawing.Size(330, 390);
        this.hintLabel.TabIndex = 1;
        this.hintLabel.Text = "・「XMLを開く」（.xml / .zip）または「フォルダを開く」\r\n\r\n" + "・右側で内容を確認\r\n\r\n" + "・「PDF出力」でそのまま保存\r\n\r\n" + "（ドラッグ＆ドロップでもOK）";
        // 
        // statusLabel
        // 
        this.statusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.statusLabel.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.statusLabel.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
        this.statusLabel.Location = new System.Drawing.Point(15, 732);
        this.statusLabel.Name = "statusLabel";
        this.statusLabel.Size = new System.Drawing.Size(330, 58);
        this.statusLabel.TabIndex = 2;
        this.statusLabel.Text = "未読み込み";
        this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        

        // 
        // tabs
        // 
        this.tabs.Controls.Add(this.tabXml);
        this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tabs.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.tabs.Location = new System.Drawing.Point(0, 0);
        this.tabs.Name = "tabs";
        this.tabs.SelectedIndex = 0;
        this.tabs.Size = new System.Drawing.Size(836, 800);
        this.tabs.TabIndex = 0;
        

        // 
        // tabXml
        // 
        this.tabXml.Controls.Add(this.xmlWebView);
        this.tabXml.Location = new System.Drawing.Point(4, 39);
        this.tabXml.Name = "tabXml";
        this.tabXml.Padding = new System.Windows.Forms.Padding(3);
        this.tabXml.Size = new System.Drawing.Size(828, 757);
        this.tabXml.TabIndex = 0;
        this.tabXml.Text = "↓ここにドラックドロップ↓";
        this.tabXml.UseVisualStyleBackColor = true;
        

        // 
        // xmlWebView
        // 
        this.xmlWebView.AllowExternalDrop = false;
        this.xmlWebView.CreationProperties = null;
        this.xmlWebView.DefaultBackgroundColor = System.Drawing.Color.White;
        this.xmlWebView.Dock = System.Windows.Forms.DockStyle.Fill;
        this.xmlWebView.Location = new System.Drawing.Point(3, 3);
        this.xmlWebView.Name = "xmlWebView";
        this.xmlWebView.Size = new System.Drawing.Size(822, 751);
        this.xmlWebView.TabIndex = 0;
        this.xmlWebView.ZoomFactor = 1D;
        

        // 
        // MainForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
        this.ClientSize = new System.Drawing.Size(1200, 800);
        this.Controls.Add(this.mainSplit);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Name = "MainForm";
        this.Text = "申請・公文書を見よう！";
        this.mainSplit.Panel1.ResumeLayout(false);
        this.mainSplit.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.mainSplit)).EndInit();
        this.mainSplit.ResumeLayout(false);
        this.leftLayout.ResumeLayout(false);
        this.buttonPanel.ResumeLayout(false);
        this.tabs.ResumeLayout(false);
        this.tabXml.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.xmlWebView)).EndInit();
        this.ResumeLayout(false);
    }

    // -------------------------
    // HTML helpers
    // -------------------------

    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Trims the value. A blank value gives a muted placeholder, a value ending in .xml, .zip, .pdf
    /// or .csv becomes a link with the value as both text and href, and anything else is encoded
    /// text. Only .xml and .zip links are opened as new tabs by the click script and navigation
    /// handlers. Example: " sub/b.xml " gives a link to sub/b.xml.
    /// </summary>
    internal static string LinkOrEmpty(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return "<span class=\"muted\">(空)</span>";
        }

        if (trimmed.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            || trimmed.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || trimmed.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            || trimmed.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
        )
        {
            return $"<a href=\"{H(trimmed)}\">{H(trimmed)}</a>";
        }

        return H(trimmed);
    }

    /// <summary>
    /// Returns the trimmed text of the first descendant, at any depth and in document order, whose
    /// local name matches regardless of namespace, or null when none matches.
    /// </summary>
    internal static string? Child(XContainer root, string localName)
    {
        return root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();
    }
}
