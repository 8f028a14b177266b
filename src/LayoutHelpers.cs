/*
 * Finds which XML in a folder to show, reads an XML's xml-stylesheet instruction to locate its
 * XSLT, runs that XSLT into an HTML string, and unpacks ZIP files into a new temp folder.
 * TryFindPreferredXmlPath calls TryFindStylesheetPath on each candidate. ExtractZipToTemp ends by
 * calling TryFindPreferredXmlPath on what it unpacked. Every XML and XSLT is read with DTDs
 * prohibited.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;

namespace XmlXlsRdfViewer;

internal static class LayoutHelpers
{
    internal sealed record ZipExtractResult(string ExtractedFolder, string? XmlPath);

    /// <summary>
    /// Each read gets a new settings object, so no caller can change another's settings; a DOCTYPE
    /// makes the reader throw XmlException.
    /// </summary>
    private static XmlReaderSettings ReaderSettings => new() { DtdProcessing = DtdProcessing.Prohibit };

    /// <summary>
    /// Full path of the stylesheet named by the XML's xml-stylesheet instruction, or null.
    /// </summary>
    public static string? TryFindStylesheetPath(string xmlPath, string folder)
    {
        try
        {
            using var reader = XmlReader.Create(xmlPath, ReaderSettings);
            // Only the prolog is searched: the loop ends at the root element, and the first
            // instruction with an href decides the result.
            while (reader.Read() && reader.NodeType != XmlNodeType.Element)
            {
                if (reader.NodeType != XmlNodeType.ProcessingInstruction || reader.Name != "xml-stylesheet")
                {
                    continue;
                }

                // Group 1 takes the opening quote, and the backreference needs the same quote to
                // close, so href='a.xsl' and href="a.xsl" both match; group 2 is the path.
                var href = Regex.Match(reader.Value, @"href\s*=\s*([""'])(.*?)\1");
                if (!href.Success)
                {
                    continue;
                }

                var xslPath = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(href.Groups[2].Value)));
                return File.Exists(xslPath) ? xslPath : null;
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
        }

        return null;
    }

    /// <summary>
    /// kousei.xml, else the first XML with a stylesheet, else the first XML (own files before subfolders).
    /// </summary>
    public static string? TryFindPreferredXmlPath(string folder)
    {
        var xmls = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories)
            .OrderBy(x => x.Count(c => c == Path.DirectorySeparatorChar))
            .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return xmls.FirstOrDefault(x => string.Equals(Path.GetFileName(x), "kousei.xml", StringComparison.OrdinalIgnoreCase))
               ?? xmls.FirstOrDefault(x => TryFindStylesheetPath(x, Path.GetDirectoryName(x)!) != null)
               ?? xmls.FirstOrDefault();
    }

    public static string TransformXmlToHtml(string xmlPath, string xslPath)
    {
        var xslt = new XslCompiledTransform();
        using (var xslReader = XmlReader.Create(xslPath, ReaderSettings))
        {
            xslt.Load(xslReader, XsltSettings.Default, new XmlUrlResolver());
        }

        using var xmlReader = XmlReader.Create(xmlPath, ReaderSettings);
        using var writer = new StringWriter();
        xslt.Transform(xmlReader, null, writer);
        return writer.ToString();
    }

    public static ZipExtractResult ExtractZipToTemp(string zipPath, long maxTotalBytes)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Declared uncompressed sizes are checked before any folder is made. For example, two
        // 600-byte entries give 1200, which fails a limit of 1000 but passes a limit of 1200.
        if (archive.Entries.Sum(e => e.Length) > maxTotalBytes)
        {
            throw new InvalidDataException($"ZIPの展開後のサイズが上限（{maxTotalBytes / 1024 / 1024} MB）を超えるため、展開を中止しました。");
        }

        var folder = Path.Combine(Path.GetTempPath(), "XmlXlsRdfViewer_" + Guid.NewGuid().ToString("N"));
        archive.ExtractToDirectory(folder);
        return new ZipExtractResult(folder, TryFindPreferredXmlPath(folder));
    }
}
