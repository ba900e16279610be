/*
 * Modal dialog that takes a licence key, passes it with the machine's registration to the licence
 * session, and closes with OK only when the result is Valid. Any other result is turned into a
 * user message by MessageFor. A busy flag allows one request at a time. Closing the form cancels
 * the shared token, so a late result never touches the closed form.
 */
namespace LedMatrixArtNetStudio.WinForms;

internal sealed class LicenceActivationForm : Form
{
    /// <summary>
    /// Cancelled when the form closes. The same token is passed to the in-flight activation
    /// request.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly TextBox keyInput;
    private readonly Button activate;
    private readonly Label status;
    /// <summary>
    /// Stops a second activation from starting while one is pending, for example from repeated
    /// Enter presses.
    /// </summary>
    private bool busy;
    private readonly LicenceSession licenceSession;

    public LicenceActivationForm(string? initialMessage = null, LicenceSession? licenceSession = null)
    {
        StudioIcon.Configure(this);
        this.licenceSession = licenceSession ?? LicenceSession.Current;
        Text = "LedMatrix Art-Net Studio – licenc aktiválása";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(620, 310);
        Font = new Font("Segoe UI", 10);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 6 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The rows are, in order: heading, prompt, key box (fixed 36 px), show-key checkbox,
        // status label (takes the spare height) and button bar.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "A program használatához érvényes licenc szükséges.",
            Margin = new Padding(0, 0, 0, 16)
        });
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Licenckulcs (a kis- és nagybetűk számítanak):"
        });

        keyInput = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        // MaxLength counts characters, so a key with multi-byte characters can still exceed the
        // service's byte limit; the input_too_long code reports that case.
        keyInput.MaxLength = 255;
        panel.Controls.Add(keyInput);

        var showKey = new CheckBox { Text = "Kulcs megjelenítése", AutoSize = true };
        showKey.CheckedChanged += (_, _) => keyInput.UseSystemPasswordChar = !showKey.Checked;
        panel.Controls.Add(showKey);

        status = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            MaximumSize = new Size(570, 0),
            Text = "Licenc betöltése…"
        };
        panel.Controls.Add(status);

        // The flow is right to left, so the exit button, added first, sits rightmost.
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var exit = new Button { Text = "Kilépés", AutoSize = true, DialogResult = DialogResult.Cancel };
        activate = new Button { Text = "Aktiválás", AutoSize = true };
        buttons.Controls.Add(exit);
        buttons.Controls.Add(activate);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = activate;
        CancelButton = exit;
        StudioTheme.Apply(this);

        activate.Click += async (_, _) => await CheckAsync(keyInput.Text);
        status.Text = initialMessage ?? "Adja meg a licenckulcsot, majd kattintson az Aktiválás gombra.\nAz aktiváláshoz és minden indításhoz internetkapcsolat szükséges.";
        // Cancels any pending activation so its result is ignored after closing.
        FormClosing += (_, _) => cancellation.Cancel();
    }

    private async Task CheckAsync(string key)
    {
        // Ignores clicks while a request is running or after the form has started closing.
        if (busy || cancellation.IsCancellationRequested) return;
        busy = true;
        activate.Enabled = keyInput.Enabled = false;
        status.Text = "Licenc és gép regisztrálása…";
        try
        {
            var result = await licenceSession.ActivateAsync(key, cancellation.Token);
            // The form may have closed while the request was awaited; in that case nothing more is
            // updated.
            if (cancellation.IsCancellationRequested) return;
            if (result.State == LedMatrixArtNetStudio.Core.LicenceState.Valid)
            {
                keyInput.Clear();
                // Setting DialogResult to OK before Close is what tells the caller that activation
                // succeeded.
                DialogResult = DialogResult.OK;
                Close();
            }
            else status.Text = MessageFor(result);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex) when (LicenceSession.IsStorageError(ex))
        {
            status.Text = "A licencet nem sikerült biztonságosan menteni. Ellenőrizze a Windows-felhasználó registry-hozzáférését, majd próbálja újra.";
        }
        finally
        {
            busy = false;
            // Controls are re-enabled only while the form is still alive and not closing.
            if (!IsDisposed && !cancellation.IsCancellationRequested)
                activate.Enabled = keyInput.Enabled = true;
        }
    }

    /// <summary>
    /// Service-level states get fixed messages; every other state is mapped by the service's reason
    /// code, and unknown codes fall back to a generic refusal.
    /// </summary>
    internal static string MessageFor(LedMatrixArtNetStudio.Core.LicenceCheckResult result) => result.State switch
    {
        LedMatrixArtNetStudio.Core.LicenceState.Unavailable => "A licencszolgáltatás nem érhető el. Ellenőrizze az internetkapcsolatot, majd próbálja újra. A mentett kulcs megmarad.",
        LedMatrixArtNetStudio.Core.LicenceState.ProtocolError => "A licencszolgáltatás váratlan választ adott. Próbálja újra, vagy keresse a CalriVia támogatását.",
        _ => result.Code switch
        {
            "missing_input" => "Adja meg a licenckulcsot.",
            "input_too_long" => "A licenckulcs és a gépnév legfeljebb 255 UTF-8 bájt lehet.",
            "invalid_computer_name" => "A számítógép neve nem tartalmazhat vezérlőkaraktert.",
            "key_not_found" => "A licenckulcs nem található. Ellenőrizze a beírt kulcsot.",
            "wrong_software" => "Ez a kulcs másik szoftverhez tartozik. Keresse a CalriVia támogatását.",
            "disabled" => "A licenc le van tiltva. Keresse a CalriVia támogatását.",
            "expired" => "A licenc lejárt. Adjon meg egy új, érvényes licenckulcsot.",
            "registered_to_other_computer" => $"Ez a kulcs már másik gépre van regisztrálva: {result.ComputerName ?? "ismeretlen gép"}. Gépcseréhez keresse a CalriVia támogatását.",
            "ambiguous_key" => "A kulcs többször szerepel a licencrendszerben. Adminisztrátori javítás szükséges.",
            _ => "A licenc nem használható."
        }
    };
}
