/*
 * Pairs a page size choice with an orientation choice; both enums list Auto first, so Auto is
 * their default value.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace XmlXlsRdfViewer;

internal sealed record PdfPrintOptions(PdfPageSizeOption PageSize, PdfOrientationOption Orientation);

internal enum PdfPageSizeOption
{
    Auto,
    A4,
    A3,
    B5,
    B4,
    Letter,
    Legal
}

internal enum PdfOrientationOption
{
    Auto,
    Portrait,
    Landscape
}
