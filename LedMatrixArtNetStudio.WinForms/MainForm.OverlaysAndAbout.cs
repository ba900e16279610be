/*
 * Adds text and PNG overlay editing to the effect content editor, and provides the help launcher
 * and the About window. In the inline editor, changes write straight into the live effect's
 * parameters and are reported through EffectEdited. The overlay dialog instead edits the object
 * returned by Clone, and it replaces the live parameters only after validation succeeds. Both
 * editors load images through ImportEffectPngAsync. The About window is created once and reused
 * until it has been disposed.
 */
using System.Drawing;
using System.Windows.Forms;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds the palette editor and, for Text or Png effects only, docks an overlay panel into it.
    /// The same palette control is returned either way, so callers get one control for every effect
    /// type.
    /// </summary>
    private Control CreateEffectContentEditor(PropertyGrid properties)
    {
        Control palette = CreatePaletteEditor(properties);
        if (liveEffect.EffectType is not ("Text" or "Png")) return palette;

        Panel overlay = new() { Dock = DockStyle.Top, Height = 180 };
        Label label = new()
        {
            Text = liveEffect.EffectType == "Text" ? "Effekt szövege – Enter: új sor" : "Effekt képe – átlátszó PNG",
            Dock = DockStyle.Top, Height = 26
        };
        // The Fill control is added before the Top label and the Bottom button because WinForms
        // docks later-added controls first. The fill control then takes the space left over.
        if (liveEffect.EffectType == "Text")
        {
            TextBox input = new()
            {
                Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                MaxLength = 4096, Dock = DockStyle.Fill, Text = liveEffect.Parameters.TextOverlay.Text,
                Name = "EffectTextInput"
            };
            // Every keystroke writes the whole text back to the live effect and reports the edit,
            // so there is no separate commit step.
            input.TextChanged += (_, _) => { liveEffect.Parameters.TextOverlay.Text = input.Text; EffectEdited(false); };
            overlay.Controls.Add(input);
        }
        else
        {
            FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoScroll = true };
            Label file = new()
            {
                Text = liveEffect.Parameters.ImageOverlay.FileName,
                AutoSize = true,
                MaximumSize = new Size(280, 60)
            };
            buttons.Controls.Add(Button("PNG betöltése…", async () =>
            {
                // The label, grid and edit notification change only on a successful import. A
                // cancelled or rejected file leaves everything as it was.
                if (await ImportEffectPngAsync(liveEffect.Parameters.ImageOverlay, this))
                {
                    file.Text = liveEffect.Parameters.ImageOverlay.FileName;
                    properties.Refresh();
                    EffectEdited(false);
                }
            }));
            buttons.Controls.Add(Button("Kép eltávolítása", () =>
            {
                // Clearing both fields removes the stored image data, not just the displayed name.
                liveEffect.Parameters.ImageOverlay.PngBase64 = "";
                liveEffect.Parameters.ImageOverlay.FileName = "";
                file.Text = "";
                properties.Refresh();
                EffectEdited(false);
                return Task.CompletedTask;
            }));
            buttons.Controls.Add(file);
            overlay.Controls.Add(buttons);
        }
        overlay.Controls.Add(label);
        Button advanced = new()
        {
            Text = "Pozíció, méret és animáció…",
            Dock = DockStyle.Bottom,
            Height = 34
        };
        // The button opens the full overlay dialog, which covers both layers whatever the effect
        // type.
        advanced.Click += async (_, _) => await ExecuteAsync(EditEffectOverlays);
        overlay.Controls.Add(advanced);
        palette.Controls.Add(overlay);
        return palette;
    }

    /// <summary>
    /// Returns true only when a file passed every check and was written into target. On cancel or
    /// any failure, target is left unchanged and the method returns false.
    /// </summary>
    private static async Task<bool> ImportEffectPngAsync(ImageOverlayParameters target, IWin32Window owner)
    {
        using OpenFileDialog picker = new() { Filter = "PNG kép (*.png)|*.png" };
        if (picker.ShowDialog(owner) != DialogResult.OK) return false;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(picker.FileName);
            // The byte cap is 16 × 1024 × 1024 = 16,777,216 bytes and is checked before any
            // decoding.
            if (bytes.Length > 16 * 1024 * 1024) throw new ArgumentException("Legfeljebb 16 MB-os PNG tölthető be.");
            byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
            // The file's leading bytes must match the fixed eight-byte signature exactly. Shorter
            // files are rejected before the slice is taken.
            if (bytes.Length < signature.Length || !bytes.AsSpan(0, signature.Length).SequenceEqual(signature))
                throw new ArgumentException("A kiválasztott fájl nem PNG.");
            using MemoryStream stream = new(bytes);
            using Image image = Image.FromStream(stream);
            // Each side may be at most 8192 pixels and the area at most 16,777,216 pixels. For
            // example, 8192 × 4096 = 33,554,432 is rejected even though both sides pass. The long
            // cast keeps the product from overflowing int.
            if (image.Width > 8192 || image.Height > 8192 || (long)image.Width * image.Height > 16_777_216)
                throw new ArgumentException("A PNG legfeljebb 8192 pixel oldalhosszú és 16 megapixeles lehet.");
            // The original file bytes are stored as base64, not a re-encoded image, so
            // transparency is kept exactly as loaded.
            target.PngBase64 = Convert.ToBase64String(bytes);
            target.FileName = Path.GetFileName(picker.FileName);
            target.Enabled = true;
            return true;
        }
        catch (Exception ex)
        {
            // Oversize, wrong-signature and undecodable files all end up here as a warning box,
            // because Image.FromStream throws on bad data.
            MessageBox.Show(owner, ex.Message, "PNG betöltése", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// All controls edit draft. The live effect is touched only if Apply validates draft and the
    /// dialog returns OK, so Cancel discards every change.
    /// </summary>
    private Task EditEffectOverlays()
    {
        EffectParameters draft = Clone(liveEffect.Parameters);
        using StudioBrandForm dialog = new()
        {
            Icon = StudioIcon.Shared, Text = "Szöveg és átlátszó PNG", Width = 850, Height = 720,
            MinimumSize = new Size(650, 500), StartPosition = FormStartPosition.CenterParent
        };
        TabControl tabs = new() { Dock = DockStyle.Fill };
        TabPage textTab = new("Több soros szöveg");
        TabPage imageTab = new("Átlátszó PNG");
        tabs.TabPages.Add(textTab);
        tabs.TabPages.Add(imageTab);
        // Png effects open on the image tab; Text effects stay on the first tab.
        if (liveEffect.EffectType == "Png") tabs.SelectedTab = imageTab;
        PropertyGrid textProperties = Properties(draft.TextOverlay);
        PropertyGrid imageProperties = Properties(draft.ImageOverlay);
        TextBox input = new()
        {
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Top, Height = 130, Text = draft.TextOverlay.Text
        };
        // The grid is refreshed so its Text row follows the separate text box.
        input.TextChanged += (_, _) => { draft.TextOverlay.Text = input.Text; textProperties.Refresh(); };
        FlowLayoutPanel textToolbar = Toolbar();
        CheckBox enabled = new()
        {
            Text = "Szöveg bekapcsolva", AutoSize = true, Checked = draft.TextOverlay.Enabled,
            Padding = new Padding(4, 7, 4, 0)
        };
        enabled.CheckedChanged += (_, _) => { draft.TextOverlay.Enabled = enabled.Checked; textProperties.Refresh(); };
        // Keeps the checkbox in step when Enabled is changed in the grid. CheckedChanged fires
        // only on a real change, so the two handlers do not loop.
        textProperties.PropertyValueChanged += (_, _) => enabled.Checked = draft.TextOverlay.Enabled;
        textToolbar.Controls.Add(enabled);
        textToolbar.Controls.Add(Button("Betűtípus…", () =>
        {
            using FontDialog dialogFont = new() { Font = new Font(draft.TextOverlay.FontFamily, 12, draft.TextOverlay.Bold ? FontStyle.Bold : FontStyle.Regular) };
            if (dialogFont.ShowDialog(dialog) == DialogResult.OK)
            {
                draft.TextOverlay.FontFamily = dialogFont.Font.FontFamily.Name;
                draft.TextOverlay.Bold = dialogFont.Font.Bold;
                textProperties.Refresh();
            }
            return Task.CompletedTask;
        }, false));
        textToolbar.Controls.Add(Button("Szöveg színe…", () =>
        {
            using ColorDialog dialogColor = new() { FullOpen = true };
            if (dialogColor.ShowDialog(dialog) == DialogResult.OK)
            {
                // Stores six uppercase hex digits without alpha. For example, R=255, G=128, B=0
                // becomes "FF8000".
                draft.TextOverlay.Color = $"{dialogColor.Color.R:X2}{dialogColor.Color.G:X2}{dialogColor.Color.B:X2}";
                textProperties.Refresh();
            }
            return Task.CompletedTask;
        }, false));
        textTab.Controls.Add(textProperties);
        textTab.Controls.Add(input);
        textTab.Controls.Add(textToolbar);
        FlowLayoutPanel imageToolbar = Toolbar();
        imageToolbar.Controls.Add(Button("PNG betöltése…", async () =>
        {
            // The dialog itself is passed as owner, so the file picker and any warning stay above
            // it.
            if (await ImportEffectPngAsync(draft.ImageOverlay, dialog)) imageProperties.Refresh();
        }, false));
        imageToolbar.Controls.Add(Button("PNG eltávolítása", () =>
        {
            draft.ImageOverlay.PngBase64 = "";
            draft.ImageOverlay.FileName = "";
            // Removing the image here also disables the image layer in the draft.
            draft.ImageOverlay.Enabled = false;
            imageProperties.Refresh();
            return Task.CompletedTask;
        }, false));
        imageTab.Controls.Add(imageProperties);
        imageTab.Controls.Add(Note("A PNG megőrzi az átlátszóságát és a képarányát. A kép a presetbe kerül, az eredeti fájl később nem szükséges. A szöveg a PNG fölött jelenik meg."));
        imageTab.Controls.Add(imageToolbar);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
        Button apply = new() { Text = "Alkalmazás", Width = 120, Height = 34 };
        Button cancel = new() { Text = "Mégse", Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(apply);
        buttons.Controls.Add(cancel);
        // ValidateEffect throws ArgumentException for invalid drafts. Only that type is caught,
        // and the dialog stays open because DialogResult stays unset; other exceptions are not
        // handled here.
        apply.Click += (_, _) =>
        {
            try
            {
                ProjectValidator.ValidateEffect(draft);
                dialog.DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(dialog, ex.Message, "Érvénytelen beállítás", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        dialog.Controls.Add(tabs);
        dialog.Controls.Add(Note("Pozíció: 0–1 a kép bal/felső szélétől. Méret, mozgás, pulzálás és forgás rétegenként állítható. A Sebesség és Szünet az egész effektet vezérli."));
        dialog.Controls.Add(buttons);
        dialog.CancelButton = cancel;
        // The dialog is modal, so this runs only after Apply succeeds or the user cancels.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The live parameters object is replaced whole, then the pages are rebuilt and the
            // change is reported.
            liveEffect.Parameters = draft;
            BuildPages();
            EffectEdited(false);
        }
        return Task.CompletedTask;
    }

    internal LicenceSession ActiveLicence { get; set; } = null!;

    /// <summary>
    /// Resolved against the application's own folder, not the current working directory.
    /// </summary>
    internal static string HelpPath => Path.Combine(AppContext.BaseDirectory, "Help", "index.html");

    private void OpenHelp()
    {
        if (!File.Exists(HelpPath)) { Report("A súgó hiányzik. A program teljes mappáját másolja át a Help könyvtárral együtt."); return; }
        // UseShellExecute must be true for the path to open in the system's default handler for
        // .html; in .NET its default is false.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpPath) { UseShellExecute = true }); }
        catch (Exception ex) { Report("A súgó nem nyitható meg: " + ex.Message); }
    }

    /// <summary>
    /// Returns an unshown form that the caller owns. When session is null, ActiveLicence supplies
    /// the licence text.
    /// </summary>
    internal Form CreateAboutWindow(LicenceSession? session = null)
    {
        StudioBrandForm dialog = new()
        {
            Text = "Névjegy — LED Studio", Size = new Size(620, 640), MinimumSize = new Size(600, 620),
            StartPosition = FormStartPosition.CenterParent, Icon = Icon, Font = Font,
            MaximizeBox = false, MinimizeBox = false
        };
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
        panel.Controls.Add(new Label { Text = "LED STUDIO", AutoSize = true, Font = new Font(Font.FontFamily, 22, FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = AppVersion.Title + "\nLED, videó és show vezérlés", AutoSize = true, Margin = new Padding(0, 8, 0, 20) });
        panel.Controls.Add(new Label { Text = "Fejlesztő: Kovács Béla", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = "ledstudio-maker.example", AutoSize = true });
        panel.Controls.Add(new Label { Text = "info@ledstudio-maker.example", AutoSize = true });
        panel.Controls.Add(new Label { Text = "+3610000000", AutoSize = true });
        LicenceSession details = session ?? ActiveLicence;
        panel.Controls.Add(new Label { Text = details.DetailsText, AutoSize = true, MaximumSize = new Size(540, 0), Margin = new Padding(0, 16, 0, 16) });
        Button help = new() { Text = "Képes használati útmutató", AutoSize = true };
        help.Click += (_, _) => OpenHelp();
        panel.Controls.Add(help);
        Button close = new() { Text = "Bezárás", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The window is shown modeless, so the button's DialogResult does not close it; the
        // explicit Close does. CancelButton makes Esc do the same.
        close.Click += (_, _) => dialog.Close();
        panel.Controls.Add(close);
        dialog.CancelButton = close;
        dialog.Controls.Add(panel);
        StudioTheme.Apply(dialog);
        return dialog;
    }

    /// <summary>
    /// Keeps a single About window. Closing a modeless form disposes it, so a new one is created
    /// after each close. Show(this) makes it owned by the main form, and Activate brings an
    /// already-open window to the front.
    /// </summary>
    private void ShowAbout()
    {
        if (aboutWindow is null || aboutWindow.IsDisposed)
            aboutWindow = CreateAboutWindow();
        if (!aboutWindow.Visible)
            aboutWindow.Show(this);
        aboutWindow.Activate();
    }
}
