/*
 * A fixed-size modal dialog that collects an output folder, file name, page size and orientation.
 * It passes the combined path and a PdfPrintOptions to the callback given to the constructor.
 * ExportAsync checks the inputs first; on any problem it shows a message and the dialog stays
 * open. The dialog closes with OK only after the callback finishes without throwing, and Cancel
 * closes it without calling the callback.
 */
namespace XmlXlsRdfViewer;

/// <summary>
/// Asks for the output path, page size and orientation, then runs the export callback.
/// </summary>
internal sealed class PdfExportDialog : Form
{
    private readonly Func<string, PdfPrintOptions, Task> _export;
    private readonly TextBox folderTextBox = new() { Name = "folderTextBox", Dock = DockStyle.Fill };
    private readonly TextBox fileNameTextBox = new() { Name = "fileNameTextBox", Dock = DockStyle.Fill };
    private readonly ComboBox pageSizeComboBox = new() { Name = "pageSizeComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox orientationComboBox = new() { Name = "orientationComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Button exportButton = new() { Name = "exportButton", Text = "出力", AutoSize = true };
    private readonly Button cancelButton = new() { Name = "cancelButton", Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };

    public PdfExportDialog(string folder, string fileName, Func<string, PdfPrintOptions, Task> export)
    {
        _export = export;
        folderTextBox.Text = folder;
        fileNameTextBox.Text = fileName;

        // Item order follows PdfPageSizeOption / PdfOrientationOption.
        pageSizeComboBox.Items.AddRange(new object[] { "自動", "A4", "A3", "B5", "B4", "Letter", "Legal" });
        orientationComboBox.Items.AddRange(new object[] { "自動", "縦", "横" });
        // Index 0 is 自動 in both lists; ExportAsync casts the selected index straight to the enum,
        // so the item order must stay in step with the enum values.
        pageSizeComboBox.SelectedIndex = 0;
        orientationComboBox.SelectedIndex = 0;

        var browseButton = new Button { Name = "browseButton", Text = "参照...", AutoSize = true };
        browseButton.Click += (_, _) => BrowseFolder();
        // The handler is async void; ExportAsync catches the callback's exceptions itself, so none
        // escape to the message loop.
        exportButton.Click += async (_, _) => await ExportAsync();

        // There are three columns: labels sized to fit, inputs taking the rest, and a third only
        // for the browse button; row 4 holds the buttons across all three.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        AddRow(layout, 0, "出力先フォルダ", folderTextBox);
        layout.Controls.Add(browseButton, 2, 0);
        AddRow(layout, 1, "ファイル名", fileNameTextBox);
        AddRow(layout, 2, "用紙サイズ", pageSizeComboBox);
        AddRow(layout, 3, "用紙の向き", orientationComboBox);

        // The panel flows right to left, so cancel, added first, sits at the right edge with
        // export to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(exportButton);
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 3);

        Text = "PDF出力";
        ClientSize = new Size(560, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Enter clicks export, but exportButton has no DialogResult, so the dialog stays open
        // until ExportAsync sets one.
        AcceptButton = exportButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
    }

    private static void AddRow(TableLayoutPanel layout, int row, string label, Control input)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(input, 1, row);
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "PDFの出力先フォルダを選択", SelectedPath = folderTextBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            folderTextBox.Text = dialog.SelectedPath;
        }
    }

    private async Task ExportAsync()
    {
        // The name is trimmed, so a name of only spaces counts as empty and is refused.
        var folder = folderTextBox.Text.Trim();
        var fileName = fileNameTextBox.Text.Trim();
        if (fileName.Length == 0)
        {
            _ = MessageBox.Show(this, "ファイル名を入力してください。", "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!Directory.Exists(folder))
        {
            _ = MessageBox.Show(this, "出力先フォルダが見つかりません: " + folder, "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The file name is used as typed; no .pdf extension is added.
        var outputPath = Path.Combine(folder, fileName);
        var options = new PdfPrintOptions((PdfPageSizeOption)pageSizeComboBox.SelectedIndex, (PdfOrientationOption)orientationComboBox.SelectedIndex);
        // The button is disabled while the callback runs so a second click cannot start another
        // export; finally turns it back on after success or failure.
        exportButton.Enabled = false;
        try
        {
            await _export(outputPath, options);
            _ = MessageBox.Show(this, "PDFを出力しました。\n" + outputPath, "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "PDF出力", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            exportButton.Enabled = true;
        }
    }
}
