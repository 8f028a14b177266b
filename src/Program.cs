/*
 * Runs the main form on the first argument as a full path, or on null without one.
 */
namespace XmlXlsRdfViewer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(args.Length > 0 ? Path.GetFullPath(args[0]) : null));
    }
}
