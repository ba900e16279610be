/*
 * Applies a fixed dark palette by walking a control and all its descendants once. It sets
 * background and text colours on each control, plus extra styling for buttons, input controls,
 * property grids and data grids. Controls added later stay unstyled unless Apply is called on
 * them.
 */
using System.Drawing;

namespace LedMatrixArtNetStudio.WinForms;

internal static class StudioTheme
{
    public static readonly Color Background = Color.FromArgb(18, 22, 29);
    public static readonly Color Surface = Color.FromArgb(27, 33, 43);
    public static readonly Color Text = Color.FromArgb(226, 232, 240);
    public static readonly Color Accent = Color.FromArgb(64, 166, 230);

    public static void Apply(Control root)
    {
        // ClipTile and LayoutPreview controls, and everything inside them, keep their own colours,
        // because the walk returns before reaching their children.
        if (root is ClipTile or LayoutPreview) return;
        root.BackColor = Background;
        root.ForeColor = Text;
        if (root is Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            // A button whose text is exactly BLACKOUT gets its own fill colour instead of Surface.
            button.BackColor = button.Text == "BLACKOUT"
                ? Color.FromArgb(166, 36, 57) : Surface;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 67, 89);
        }
        else if (root is TextBoxBase or ListBox or ComboBox or NumericUpDown)
            root.BackColor = Surface;
        else if (root is PropertyGrid grid)
        {
            grid.ViewBackColor = Surface;
            grid.ViewForeColor = Text;
            grid.HelpBackColor = Background;
            grid.HelpForeColor = Text;
            grid.CategoryForeColor = Accent;
            grid.LineColor = Background;
            // Mono's PropertyGrid lacks the newer colours, so they are set apart and skipped there.
            try { NewerGridColors(grid); } catch (MissingMethodException) { }
        }
        else if (root is DataGridView table)
        {
            table.BackgroundColor = Background;
            table.BorderStyle = BorderStyle.None;
            table.EnableHeadersVisualStyles = false;
            table.GridColor = Color.FromArgb(45, 53, 67);
            table.DefaultCellStyle.BackColor = Surface;
            table.DefaultCellStyle.ForeColor = Text;
            table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(38, 91, 130);
            table.DefaultCellStyle.SelectionForeColor = Color.White;
            table.ColumnHeadersDefaultCellStyle.BackColor = Background;
            table.ColumnHeadersDefaultCellStyle.ForeColor = Accent;
            // The row template height applies to rows the table creates after this call.
            table.RowTemplate.Height = 30;
        }
        foreach (Control child in root.Controls) Apply(child);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void NewerGridColors(PropertyGrid grid)
    {
        grid.CategorySplitterColor = Background;
        grid.SelectedItemWithFocusBackColor = Color.FromArgb(38, 91, 130);
        grid.SelectedItemWithFocusForeColor = Color.White;
    }
}
