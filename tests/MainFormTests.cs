/*
 * End-to-end tests of the main form: each test writes XML, XSLT or ZIP files into a new folder and
 * starts the form on a file, a folder or no argument. It then compares page text, window title,
 * status text, tabs, message boxes and written PDFs. WriteStyled, WritePlain and AddEntry build
 * the inputs and are also used by LayoutHelpersTests. The Japanese texts are compared exactly, so
 * changing a heading or status message in the form means changing these tests too. AssertPageSize
 * runs the pdfinfo tool, which must be installed for the PDF test.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace XmlXlsRdfViewer.Tests;

public class MainFormTests
{
    /// <summary>
    /// The stylesheet writes 様式: and the document's doc/title into an h1, which most tests look
    /// for, plus a link to other.xml that the link test clicks.
    /// </summary>
    internal const string Xsl = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
  <xsl:output method=""html"" encoding=""utf-8""/>
  <xsl:template match=""/"">
    <html><head><title>t</title></head><body><h1>様式: <xsl:value-of select=""doc/title""/></h1><p><a href=""other.xml"">other.xml</a></p></body></html>
  </xsl:template>
</xsl:stylesheet>";

    /// <summary>Writes name.xml that names name.xsl as its stylesheet, and the stylesheet.</summary>
    internal static string WriteStyled(string folder, string name, string title)
    {
        File.WriteAllText(Path.Combine(folder, name + ".xsl"), Xsl);
        var xml = Path.Combine(folder, name + ".xml");
        File.WriteAllText(xml, $"<?xml version=\"1.0\"?><?xml-stylesheet type=\"text/xsl\" href=\"{name}.xsl\"?><doc><title>{title}</title></doc>");
        return xml;
    }

    internal static string WritePlain(string folder, string name)
    {
        var xml = Path.Combine(folder, name + ".xml");
        // Every name gets the same content and no xml-stylesheet instruction, so this is the
        // unstyled case.
        File.WriteAllText(xml, "<rec><name>山田</name><file>x.xml</file></rec>");
        return xml;
    }

    [Fact]
    public void StartWithoutArgumentLoadsStyledXmlOfCurrentFolderElseSaysNothingLoaded()
    {
        // The current directory is shared by the whole process, so it is put back in finally even
        // when an assert fails.
        var previous = Environment.CurrentDirectory;
        try
        {
            var folder = Ui.NewFolder();
            WritePlain(folder, "a");
            // a.xml comes first by name, but b.xml is expected because a styled XML outranks it.
            WriteStyled(folder, "b", "開始");
            Environment.CurrentDirectory = folder;
            Ui.Run(null, async ui =>
            {
                await ui.UntilPageShows("様式: 開始");
                Assert.Equal("読み込み: b.xml", ui.Status);
                Assert.Equal("XML/XLS/RDF Viewer - b.xml", ui.Form.Text);
            });

            Environment.CurrentDirectory = Ui.NewFolder();
            Ui.Run(null, async ui =>
            {
                // The empty folder gives no page text to look for, so a fixed delay comes before
                // the checks.
                await Task.Delay(500);
                Assert.StartsWith("未読み込み（", ui.Status);
                Assert.False(Ui.Find<Button>(ui.Form, "exportPdfButton").Enabled);
            });
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void StyledXmlShowsStylesheetHtmlAndBrokenStylesheetShowsFailurePage()
    {
        var folder = Ui.NewFolder();
        var xml = WriteStyled(folder, "x", "テスト文書");
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("様式: テスト文書");
            Assert.Equal("XML/XLS/RDF Viewer - x.xml", ui.Form.Text);
        });

        // This stylesheet lacks its closing tag and uses an element the XSLT namespace does not
        // define.
        File.WriteAllText(Path.Combine(folder, "x.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><xsl:bogus/></xsl:template>");
        Ui.Run(xml, ui => ui.UntilPageShows("変換に失敗しました。"));
    }

    [Fact]
    public void XmlWithoutStylesheetShowsItemValueTableOrFailurePageWhenMalformed()
    {
        var xml = WritePlain(Ui.NewFolder(), "plain");
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("スタイルシートなしXML（表表示）");
            var text = await ui.PageText();
            // Each table row pairs the element path, with names joined by ' / ', and its text,
            // separated by a tab.
            Assert.Contains("rec / name\t山田", text);
            Assert.Contains("rec / file\tx.xml", text);
        });

        File.WriteAllText(xml, "<rec><name>山田</name>");
        Ui.Run(xml, ui => ui.UntilPageShows("XMLの読み込みに失敗しました。"));
    }

    [Fact]
    public void KouseiXmlShowsIndex()
    {
        var folder = Ui.NewFolder();
        var xml = Path.Combine(folder, "kousei.xml");
        // There are two 申請書属性情報 elements, the second empty, and '2 件' is expected, so empty ones
        // are counted too.
        File.WriteAllText(xml, "<構成情報><申請書属性情報><x>1</x></申請書属性情報><申請書属性情報/></構成情報>");
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("構成情報（目次）");
            var text = await ui.PageText();
            Assert.Contains("2 件", text);
            Assert.Contains(folder, text);
        });
    }

    [Fact]
    public void ZipIsExtractedShownAndRemovedOnCloseOrSaysItHasNoXml()
    {
        var folder = Ui.NewFolder();
        var zip = Path.Combine(folder, "set.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            AddEntry(archive, "inner/x.xsl", Xsl);
            AddEntry(archive, "inner/x.xml", "<?xml-stylesheet type=\"text/xsl\" href=\"x.xsl\"?><doc><title>圧縮</title></doc>");
        }

        var before = Directory.GetDirectories(Path.GetTempPath(), "XmlXlsRdfViewer_*");
        string? extracted = null;
        Ui.Run(zip, async ui =>
        {
            await ui.UntilPageShows("様式: 圧縮");
            Assert.Equal("読み込み: x.xml（ZIP）", ui.Status);
            // Single requires that exactly one new temp folder appeared while the ZIP was open.
            extracted = Directory.GetDirectories(Path.GetTempPath(), "XmlXlsRdfViewer_*").Except(before).Single();
            Assert.True(File.Exists(Path.Combine(extracted, "inner", "x.xml")));
        });
        // After the form has closed, the unpacked folder must be gone.
        Assert.False(Directory.Exists(extracted));

        var empty = Path.Combine(folder, "empty.zip");
        using (var archive = ZipFile.Open(empty, ZipArchiveMode.Create))
        {
            // This archive holds no .xml, so ExtractZipToTemp gives a null XmlPath.
            archive.CreateEntry("readme.txt");
        }

        Ui.Run(empty, async ui =>
        {
            await ui.Until(() => ui.MessageBoxes.Count > 0, "message box");
            Assert.Equal("ZIP内にXMLが見つかりませんでした", ui.Status);
        });
    }

    [Fact]
    public void FolderShowsItsPreferredXmlOrSaysItHasNone()
    {
        var folder = Ui.NewFolder();
        WritePlain(folder, "a");
        WriteStyled(folder, "b", "フォルダ");
        Ui.Run(folder, async ui =>
        {
            await ui.UntilPageShows("様式: フォルダ");
            Assert.Equal("読み込み: b.xml", ui.Status);
        });

        Ui.Run(Ui.NewFolder(), async ui =>
        {
            await ui.Until(() => ui.MessageBoxes.Count > 0, "message box");
            Assert.Equal("フォルダ内に .xml が見つかりませんでした。", ui.Status);
        });
    }

    [Fact]
    public void LinkClickOpensNewTabAndTabsSwitchTitleAndStatus()
    {
        var folder = Ui.NewFolder();
        var xml = WriteStyled(folder, "x", "リンク元");
        WritePlain(folder, "other");
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("様式: リンク元");
            // Clicks the anchor from Xsl, which points at other.xml beside x.xml.
            _ = await ui.RunScript("document.querySelector('a').click()");
            await ui.Until(() => ui.Tabs.TabCount == 2, "second tab");
            // The new tab is titled with the linked file's name and is the selected one.
            Assert.Equal("other.xml", ui.Tabs.SelectedTab!.Text);
            await ui.UntilPageShows("rec / name");
            Assert.Equal("XML/XLS/RDF Viewer - other.xml", ui.Form.Text);
            Assert.Equal("読み込み: other.xml", ui.Status);

            ui.Tabs.SelectedIndex = 0;
            Assert.Equal("XML/XLS/RDF Viewer - x.xml", ui.Form.Text);
            Assert.Equal("読み込み: x.xml", ui.Status);

            // A window that the page opens, and a navigation that it starts to a folder, open new tabs too.
            _ = await ui.RunScript("void window.open('other.xml')");
            await ui.Until(() => ui.Tabs.TabCount == 3 && ui.Tabs.SelectedIndex == 2, "third tab");
            // The subfolder is created only now, and 'sub/' resolves against x.xml's folder.
            WriteStyled(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "s", "下位");
            ui.Tabs.SelectedIndex = 0;
            _ = await ui.RunScript("location.href = 'sub/'");
            await ui.Until(() => ui.Tabs.TabCount == 4, "fourth tab");
            await ui.UntilPageShows("様式: 下位");
            ui.Tabs.SelectedIndex = 0;
            await ui.UntilPageShows("様式: リンク元");
        });
    }

    [Fact]
    public void PdfExportWritesChosenPageSizeOrTheAutoOne()
    {
        var folder = Ui.NewFolder();
        var xml = WriteStyled(folder, "x", "印刷");
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("様式: 印刷");
            var exportButton = Ui.Find<Button>(ui.Form, "exportPdfButton");
            // Indexes follow the dialog's lists: 2 and 2 are A3 and 横 (landscape); 0 and 0 are
            // both 自動.
            foreach (var (size, orientation, name) in new[] { (2, 2, "a3.pdf"), (0, 0, "auto.pdf") })
            {
                ui.OnPdfDialog = dialog =>
                {
                    // The dialog opens on the XML's folder, with the XML's name changed to .pdf.
                    Assert.Equal(folder, Ui.Find<TextBox>(dialog, "folderTextBox").Text);
                    Assert.Equal("x.pdf", Ui.Find<TextBox>(dialog, "fileNameTextBox").Text);
                    Ui.Find<TextBox>(dialog, "fileNameTextBox").Text = name;
                    Ui.Find<ComboBox>(dialog, "pageSizeComboBox").SelectedIndex = size;
                    Ui.Find<ComboBox>(dialog, "orientationComboBox").SelectedIndex = orientation;
                    Ui.Find<Button>(dialog, "exportButton").PerformClick();
                };
                var boxes = ui.MessageBoxes.Count;
                exportButton.PerformClick();
                // Both a new message box and the main form's export button enabled again are
                // awaited before the next round.
                await ui.Until(() => ui.MessageBoxes.Count > boxes && exportButton.Enabled, "PDF written");
            }
        });

        // A3 landscape, and the auto rule's pick for an 800px wide page: B5 landscape (points, as Chromium rounds them).
        AssertPageSize(Path.Combine(folder, "a3.pdf"), 16.5354 * 72, 11.6929 * 72);
        // A3 is 11.6929 by 16.5354 inches, so landscape is about 1190.5 by 841.9 points; the auto
        // case is about 728.5 by 515.9.
        AssertPageSize(Path.Combine(folder, "auto.pdf"), 10.1181 * 72, 7.1654 * 72);
    }

    [Fact]
    public void PdfDialogRefusesEmptyFileNameAndMissingFolder()
    {
        var folder = Ui.NewFolder();
        var xml = WriteStyled(folder, "x", "拒否");
        var stillOpen = false;
        Ui.Run(xml, async ui =>
        {
            await ui.UntilPageShows("様式: 拒否");
            ui.OnPdfDialog = dialog =>
            {
                var fileName = Ui.Find<TextBox>(dialog, "fileNameTextBox");
                // A name of only spaces, which the dialog trims to empty, gives the first refusal.
                fileName.Text = " ";
                Ui.Find<Button>(dialog, "exportButton").PerformClick();
                fileName.Text = "a.pdf";
                // A valid name with a folder that does not exist gives the second refusal.
                Ui.Find<TextBox>(dialog, "folderTextBox").Text = Path.Combine(folder, "missing");
                Ui.Find<Button>(dialog, "exportButton").PerformClick();
                // Read after both refusals, to show that the dialog closed on neither.
                stillOpen = dialog.Visible;
                Ui.Find<Button>(dialog, "cancelButton").PerformClick();
            };
            var exportButton = Ui.Find<Button>(ui.Form, "exportPdfButton");
            exportButton.PerformClick();
            // Exactly two boxes are expected, one for each refusal and none for success.
            await ui.Until(() => ui.MessageBoxes.Count == 2 && exportButton.Enabled, "two refusals");
        });

        Assert.True(stillOpen);
        // Neither refusal may have written a PDF anywhere in the folder.
        Assert.Empty(Directory.GetFiles(folder, "*.pdf", SearchOption.AllDirectories));
    }

    internal static void AddEntry(ZipArchive archive, string name, string text)
    {
        // Disposing the writer at the end of the using closes the entry stream, which commits the
        // text to the archive.
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static void AssertPageSize(string pdf, double width, double height)
    {
        // The PDF path is quoted so that folders with spaces reach pdfinfo as one argument.
        using var process = Process.Start(new ProcessStartInfo("pdfinfo", "\"" + pdf + "\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // pdfinfo prints a line such as 'Page size: 841.89 x 1190.55 pts'; group 1 is the width
        // and group 2 the height.
        var size = Regex.Match(process.StandardOutput.ReadToEnd(), @"Page size:\s+([\d.]+) x ([\d.]+)");
        // Two points either way allows for Chromium's rounding of page sizes.
        Assert.InRange(double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture), width - 2, width + 2);
        Assert.InRange(double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture), height - 2, height + 2);
    }
}
