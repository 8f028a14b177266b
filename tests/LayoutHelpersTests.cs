/*
 * Checks LayoutHelpers directly on files written into fresh folders: the order in which a folder's
 * XML is chosen, when no stylesheet path is returned, and that an oversized ZIP is refused before
 * anything is unpacked.
 */
using System.IO.Compression;

namespace XmlXlsRdfViewer.Tests;

public class LayoutHelpersTests
{
    [Fact]
    public void PreferredXmlIsKouseiThenStyledThenFirstWithOwnFilesBeforeSubfolders()
    {
        var folder = Ui.NewFolder();
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        Assert.Null(LayoutHelpers.TryFindPreferredXmlPath(folder));

        var plainSub = MainFormTests.WritePlain(sub, "a");
        // sub/a.xml is chosen while it is alone; then the folder's own z.xml wins despite its
        // later name, as its path has fewer separators.
        Assert.Equal(plainSub, LayoutHelpers.TryFindPreferredXmlPath(folder));
        var plain = MainFormTests.WritePlain(folder, "z");
        Assert.Equal(plain, LayoutHelpers.TryFindPreferredXmlPath(folder));

        var styledSub = MainFormTests.WriteStyled(sub, "b", "下");
        // A styled XML in the subfolder beats the folder's plain one, so the stylesheet rule ranks
        // above depth.
        Assert.Equal(styledSub, LayoutHelpers.TryFindPreferredXmlPath(folder));
        var styled = MainFormTests.WriteStyled(folder, "y", "上");
        Assert.Equal(styled, LayoutHelpers.TryFindPreferredXmlPath(folder));

        // A plain kousei.xml in the subfolder beats everything, since the name rule comes first.
        var kousei = MainFormTests.WritePlain(sub, "kousei");
        Assert.Equal(kousei, LayoutHelpers.TryFindPreferredXmlPath(folder));
    }

    [Fact]
    public void StylesheetIsNullWhenNotNamedOrMissing()
    {
        var folder = Ui.NewFolder();
        var styled = MainFormTests.WriteStyled(folder, "x", "t");
        Assert.Equal(Path.Combine(folder, "x.xsl"), LayoutHelpers.TryFindStylesheetPath(styled, folder));

        File.Delete(Path.Combine(folder, "x.xsl"));
        Assert.Null(LayoutHelpers.TryFindStylesheetPath(styled, folder));
        Assert.Null(LayoutHelpers.TryFindStylesheetPath(MainFormTests.WritePlain(folder, "plain"), folder));
    }

    [Fact]
    public void ZipOverTheLimitThrowsBeforeExtractingAnything()
    {
        var zip = Path.Combine(Ui.NewFolder(), "big.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            MainFormTests.AddEntry(archive, "a.xml", new string('a', 600));
            MainFormTests.AddEntry(archive, "b.xml", new string('b', 600));
        }

        var before = Directory.GetDirectories(Path.GetTempPath(), "XmlXlsRdfViewer_*").Length;
        Assert.Throws<InvalidDataException>(() => LayoutHelpers.ExtractZipToTemp(zip, 1000));
        // An unchanged count of XmlXlsRdfViewer_ temp folders shows that nothing was made before
        // the throw.
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "XmlXlsRdfViewer_*").Length);

        // 1200 bytes is not above 1200, so this passes, and a.xml comes before b.xml by name.
        var extracted = LayoutHelpers.ExtractZipToTemp(zip, 1200);
        Assert.Equal(Path.Combine(extracted.ExtractedFolder, "a.xml"), extracted.XmlPath);
        Directory.Delete(extracted.ExtractedFolder, true);
    }
}
