using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace XmlXlsRdfViewer;

/// <summary>
/// Record, so options with equal page size and orientation compare equal.
/// </summary>
internal sealed record PdfPrintOptions(PdfPageSizeOption PageSize, PdfOrientationOption Orientation);
