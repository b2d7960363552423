/*
 * Main window for choosing a volume and quick-formatting it as FAT32, with update checking. Drive
 * scans and the format itself run on thread-pool tasks. Their results and progress come back to
 * the UI thread before any control is touched. A single busy flag, set through SetBusy, disables
 * the inputs, blocks closing and holds back update offers while disk or install work runs. An
 * update check stores any release it finds in pendingUpdate, and a 500 ms timer offers it once the
 * window is idle and no owned dialog is visible. In preview mode the drive list holds one sample
 * volume, format requests return early, and the admin button opens the success dialog instead of
 * elevating.
 */
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("0.3.0.0")]

namespace RealFat32 {
    public sealed class MainForm : Form {
        private readonly ComboBox drives, clusters;
        private readonly TextBox volumeLabel;
        private readonly Label detail, protection, status;
        /// <summary>
        /// The settings, updates and about buttons are created here, while the other three are
        /// created in the constructor; all six are styled there with SetupButton.
        /// </summary>
        private readonly Button refresh, format, admin, settings = new Button(), updates = new Button(), about = new Button();
        private readonly Label updateStatus = new Label();
        /// <summary>
        /// One UpdateService instance handles the check, the download and the installer launch.
        /// </summary>
        private readonly UpdateService updateService = new UpdateService(null, null);
        /// <summary>
        /// Cancelled in Dispose. Every check and download timeout is linked to this token, so
        /// pending network work stops once the form is disposed.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and can safely read the flags below.
        /// </summary>
        private readonly Timer updateTimer = new Timer { Interval = 500 };
        /// <summary>
        /// Set by CheckUpdates and cleared by OfferUpdate before it prompts, so one release is
        /// offered at most once per check.
        /// </summary>
        private UpdateRelease pendingUpdate;
        private bool checkingUpdates;
        private bool installingUpdate;
        private readonly PictureBox header;
        private readonly ProgressBar progress;
        private readonly bool demo;
        /// <summary>
        /// lastProgress holds the last percentage forwarded to the UI. StartFormat resets it to -1
        /// so the first report, even 0, gets through.
        /// </summary>
        private bool busy; private int lastProgress = -1;

        public MainForm(bool preview) {
            this.demo = preview;
            Text = "RealFat32 · " + ReleaseInfo.Display;
            ClientSize = new Size(760, 770);
            MinimumSize = new Size(776, 809);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Brand.Background; ForeColor = Color.White; Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The icon is optional: if the embedded resource is missing, the form keeps its
            // default icon.
            using (var icon = typeof(MainForm).Assembly.GetManifestResourceStream("RealFat32.ico")) if (icon != null) Icon = new Icon(icon);

            // Seven rows from top to bottom: header, step caption, drive picker, detail card,
            // options, warning with the format button, and footer. The last row takes whatever
            // height remains.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(28, 0, 28, 20) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 133));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 123));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            header = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Real Fat 32" };
            var headerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 162));
            headerRow.Controls.Add(header, 0, 0);
            SetupButton(settings, "Configuración", false); settings.Name = "settings";
            settings.Size = new Size(152, 32); settings.Margin = new Padding(6, 12, 0, 0);
            headerRow.Controls.Add(settings, 1, 0);
            layout.Controls.Add(headerRow, 0, 0);
            layout.Controls.Add(new Label { Text = "01   ELIGE UNA UNIDAD", ForeColor = Brand.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            var driveRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 133));
            drives = new DarkComboBox(); SetupCombo(drives); drives.AccessibleName = "Unidad de destino"; drives.Dock = DockStyle.Fill; drives.Margin = new Padding(0, 4, 12, 0);
            refresh = new Button(); SetupButton(refresh, "↻  Actualizar", false); refresh.Dock = DockStyle.Fill; refresh.Margin = new Padding(0, 0, 0, 8);
            driveRow.Controls.Add(drives, 0, 0); driveRow.Controls.Add(refresh, 1, 0); layout.Controls.Add(driveRow, 0, 2);

            var driveCard = new TableLayoutPanel { Name = "card", BackColor = Brand.Surface, Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 10), RowCount = 2, Margin = new Padding(0, 3, 0, 9) };
            driveCard.RowStyles.Add(new RowStyle(SizeType.Percent, 65)); driveCard.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            detail = new Label { Dock = DockStyle.Fill, ForeColor = Color.White }; protection = new Label { Dock = DockStyle.Fill, ForeColor = Brand.Accent };
            driveCard.Controls.Add(detail, 0, 0); driveCard.Controls.Add(protection, 0, 1); layout.Controls.Add(driveCard, 0, 3);

            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 31)); options.RowStyles.Add(new RowStyle(SizeType.Absolute, 37)); options.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            options.Controls.Add(new Label { Text = "02   ETIQUETA DEL VOLUMEN", ForeColor = Brand.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            options.Controls.Add(new Label { Text = "TAMAÑO DE CLÚSTER", ForeColor = Brand.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
            // MaxLength 11 matches the FAT volume label field. StartFormat still runs the text
            // through Fat32.NormalizeLabel, which can reject it.
            volumeLabel = new TextBox { Text = "REALFAT32", MaxLength = 11, CharacterCasing = CharacterCasing.Upper, BackColor = Brand.Surface, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 0), AccessibleName = "Etiqueta del volumen, máximo 11 caracteres" };
            // The item order must match the cluster-size array in StartFormat, which indexes it by
            // SelectedIndex. Index 0 stands for automatic sizing.
            clusters = new DarkComboBox(); SetupCombo(clusters); clusters.Items.AddRange(new object[] { "Automático (recomendado)", "4 KiB", "8 KiB", "16 KiB", "32 KiB" }); clusters.SelectedIndex = 0; clusters.Dock = DockStyle.Fill; clusters.Margin = Padding.Empty; clusters.AccessibleName = "Tamaño de clúster";
            options.Controls.Add(volumeLabel, 0, 1); options.Controls.Add(clusters, 1, 1);
            var note = new Label { Text = "Formato rápido · FAT32 admite archivos de hasta 4 GiB menos 1 byte.", ForeColor = Brand.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            options.Controls.Add(note, 0, 2); options.SetColumnSpan(note, 2); layout.Controls.Add(options, 0, 4);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            bottom.Controls.Add(new Label { Name = "warning", Text = "Se eliminarán todos los archivos del volumen.\nEl formato rápido no es un borrado seguro.", ForeColor = Color.FromArgb(255, 191, 132), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            format = new Button(); SetupButton(format, "Formatear en FAT32", true); format.Dock = DockStyle.Fill; format.Margin = new Padding(14, 10, 0, 18); bottom.Controls.Add(format, 1, 0); layout.Controls.Add(bottom, 0, 5);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, Margin = Padding.Empty };
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 9)); footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            progress = new ProgressBar { Dock = DockStyle.Fill, Margin = Padding.Empty };
            footer.Controls.Add(progress, 0, 0);
            status = new Label { Text = "Listo para actualizar las unidades.", ForeColor = Brand.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.Add(status, 0, 1);
            admin = new Button(); SetupButton(admin, "Abrir como administrador", false); admin.AutoSize = true; admin.Anchor = AnchorStyles.Left;
            // Only a first value: ApplyPreferences, called at the end of the constructor, sets
            // this to demo || !IsAdmin, so in preview mode the button ends up visible as the
            // celebration trigger.
            admin.Visible = !Volumes.IsAdmin && !demo; footer.Controls.Add(admin, 0, 2);
            var helpRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false };
            SetupButton(updates, "Buscar actualizaciones", false); updates.Name = "updates"; updates.Size = new Size(230, 32); updates.Margin = new Padding(0, 4, 12, 0);
            SetupButton(about, "Acerca de", false); about.Name = "about"; about.Size = new Size(130, 32); about.Margin = new Padding(0, 4, 12, 0);
            helpRow.Controls.AddRange(new Control[] { updates, about, new Label { Text = ReleaseInfo.Display, AutoSize = true, Margin = new Padding(0, 12, 0, 0), Font = new Font("Segoe UI", 8F) } });
            footer.Controls.Add(helpRow, 0, 3);
            updateStatus.Name = "updateStatus";
            updateStatus.Dock = DockStyle.Fill;
            updateStatus.Font = new Font("Segoe UI", 8F);
            updateStatus.AutoEllipsis = true;
            updateStatus.TextAlign = ContentAlignment.MiddleLeft;
            footer.Controls.Add(updateStatus, 0, 4);
            layout.Controls.Add(footer, 0, 6);

            refresh.Click += async (_, _) => await RefreshDrives();
            drives.SelectedIndexChanged += (_, _) => UpdateSelection();
            format.Click += async (_, _) => await StartFormat();
            // In preview mode this button shows the success dialog for the sample drive; otherwise
            // it restarts the app elevated.
            admin.Click += (_, _) => { if (demo) using (var completed = new SuccessForm("E:", true)) completed.ShowDialog(this); else Elevate(); };
            settings.Click += (_, _) => { using (var dialog = new SettingsForm()) if (dialog.ShowDialog(this) == DialogResult.OK) ApplyPreferences(); };
            about.Click += (_, _) => { using (var dialog = new AboutForm()) dialog.ShowDialog(this); };
            updates.Click += async (_, _) => await CheckUpdates();
            // An update is offered only when the form is idle: no format, install or check
            // running, and no owned dialog open.
            updateTimer.Tick += async (_, _) => {
                if (pendingUpdate != null && !busy && !installingUpdate && !checkingUpdates && !OwnedForms.Any(f => f.Visible)) await OfferUpdate();
            };
            // Keeps the window open during a scan, format or install. OfferUpdate clears busy
            // itself before calling Close.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            // RefreshDrives is awaited before the update check because CheckUpdates returns at
            // once while busy is set.
            Shown += async (_, _) => {
                updateTimer.Start();
                await RefreshDrives();
                if (!demo && !IsDisposed) await CheckUpdates();
            };
            Ui.Capture(this);
            // Called last so every control it relabels already exists.
            ApplyPreferences();
        }
        /// <summary>
        /// Cancelling lifetime ends any linked check or download. The header image is disposed here
        /// because it is created by Brand.Banner rather than owned by a resource.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) { lifetime.Cancel(); updateTimer.Dispose(); }
            if (disposing && header != null && header.Image != null) { header.Image.Dispose(); header.Image = null; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reapplies the current language and theme. It runs at startup and after the settings
        /// dialog returns OK. Replacing Items[0] in place keeps the cluster selection. The old
        /// banner is disposed only after the new one is assigned, so the PictureBox never paints a
        /// disposed image.
        /// </summary>
        private void ApplyPreferences() {
            Ui.Apply(this);
            drives.AccessibleName = Ui.T("Unidad de destino"); clusters.AccessibleName = Ui.T("Tamaño de clúster");
            volumeLabel.AccessibleName = Ui.T("Etiqueta del volumen, máximo 11 caracteres"); clusters.Items[0] = Ui.T("Automático (recomendado)");
            var previous = header.Image; header.Image = Brand.Banner(520, 132, Ui.Window, Ui.Text, Ui.Muted, Ui.T("Tus unidades. FAT32. Sin vueltas."));
            if (previous != null) previous.Dispose();
            admin.Visible = demo || !Volumes.IsAdmin;
            if (demo) { admin.Text = Ui.T("Ver celebración"); status.Text = Ui.T("Vista de demostración · no realiza operaciones de disco."); }
            UpdateSelection(); Invalidate(true); updateStatus.ForeColor = Ui.Muted;
        }

        /// <summary>
        /// The guard stops overlapping checks and checks during disk work. Clearing pendingUpdate
        /// first drops any offer left from an earlier check.
        /// </summary>
        private async System.Threading.Tasks.Task CheckUpdates() {
            if (checkingUpdates || installingUpdate || busy || IsDisposed) return;
            checkingUpdates = true; updates.Enabled = false; pendingUpdate = null; updateStatus.Text = Ui.T("Buscando actualizaciones…");
            try {
                using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    // The 30-second limit is linked to lifetime, so either closing the form or the
                    // timeout cancels the request.
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    var next = await updateService.CheckAsync(Preferences.UpdateChannel, timeout.Token);
                    // The form may have been closed while the request was pending, and its
                    // controls must not be touched then.
                    if (IsDisposed) return;
                    pendingUpdate = next;
                    updateStatus.Text = next == null ? Ui.T("No hay actualizaciones disponibles.") : Ui.T("Actualización disponible: ") + next.Version.Value;
                }
            } catch (Exception ex) {
                if (!IsDisposed) updateStatus.Text = Ui.T("No se pudo comprobar: ") + ex.Message;
            }
            finally { checkingUpdates = false; if (!IsDisposed) updates.Enabled = !busy; }
        }

        /// <summary>
        /// The release is taken and cleared before the prompt. Declining discards it until the next
        /// check finds it again.
        /// </summary>
        private async System.Threading.Tasks.Task OfferUpdate() {
            var release = pendingUpdate; pendingUpdate = null;
            using (var dialog = new UpdatePrompt(release)) {
                if (dialog.ShowDialog(this) != DialogResult.Yes) return;
            }
            // SetBusy(true) disables the inputs and stops closing during the download.
            // installingUpdate also keeps the timer and CheckUpdates idle.
            installingUpdate = true; SetBusy(true); updateStatus.Text = Ui.T("Descargando y verificando la actualización…");
            try {
                using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    timeout.CancelAfter(TimeSpan.FromMinutes(3));
                    var installer = await updateService.DownloadAsync(release, timeout.Token);
                    // The installer gets the running executable's path and the release digest.
                    updateService.LaunchInstaller(installer, Application.ExecutablePath, release.Digest);
                }
                // busy is cleared directly so the FormClosing handler lets Close through.
                // installingUpdate stays set because the window is closing.
                busy = false; Close();
            } catch (Exception ex) {
                // On failure both flags are released and the inputs come back; the error text
                // stays in the update status line.
                updateStatus.Text = Ui.T("No se pudo actualizar: ") + ex.Message; installingUpdate = false; SetBusy(false);
            }
        }

        /// <summary>
        /// Owner drawing paints items on the dark surface. Index -1 is the closed box with nothing
        /// selected, which shows the placeholder text. Item text comes from Ui.Item, so these
        /// combos show localized text for each item.
        /// </summary>
        private static void SetupCombo(ComboBox c) {
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat; c.BackColor = Brand.Surface;
            c.ForeColor = Color.White; c.DropDownWidth = 650; c.DrawMode = DrawMode.OwnerDrawFixed; c.ItemHeight = 26;
            c.DrawItem += (sender, e) => {
                using (var brush = new SolidBrush(Ui.Surface)) e.Graphics.FillRectangle(brush, e.Bounds);
                var text = e.Index >= 0 ? Ui.Item(c.Items[e.Index]) : Ui.T("Selecciona una unidad…");
                TextRenderer.DrawText(e.Graphics, text, c.Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height), Ui.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                e.DrawFocusRectangle();
            };
        }
        /// <summary>
        /// The primary button is borderless, accent-filled and bold. Naming it "primary" lets code
        /// that looks controls up by name find it.
        /// </summary>
        private static void SetupButton(Button b, string text, bool primary) {
            b.Text = text; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = primary ? 0 : 1;
            if (primary) b.Name = "primary";
            b.FlatAppearance.BorderColor = Color.FromArgb(59, 78, 99);
            b.BackColor = primary ? Brand.Accent : Brand.Surface; b.ForeColor = primary ? Brand.Background : Color.White;
            b.Cursor = Cursors.Hand; b.Font = new Font("Segoe UI", 10F, primary ? FontStyle.Bold : FontStyle.Regular);
        }
        /// <summary>
        /// The runas verb asks for elevation through UAC. If the user declines, Process.Start
        /// throws Win32Exception and this window stays open. Otherwise the elevated copy starts and
        /// this one closes.
        /// </summary>
        private void Elevate() {
            try {
                var info = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath) {
                    UseShellExecute = true, Verb = "runas",
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                };
                System.Diagnostics.Process.Start(info); Close();
            } catch (System.ComponentModel.Win32Exception) { status.Text = Ui.T("No se concedieron permisos de administrador."); }
        }
        private void SetBusy(bool value) {
            // Every input is toggled together so nothing can change the selection mid-operation.
            busy = value; refresh.Enabled = drives.Enabled = volumeLabel.Enabled = clusters.Enabled = admin.Enabled = settings.Enabled = !value;
            // updates stays disabled while a check is still running, even after the busy state
            // ends. UpdateSelection re-derives the format button state.
            updates.Enabled = !value && !checkingUpdates; about.Enabled = !value; UpdateSelection();
        }
        /// <summary>
        /// Format is enabled only for an allowed volume while idle and outside preview mode.
        /// Without admin rights the button offers elevation, since StartFormat would elevate
        /// instead.
        /// </summary>
        private void UpdateSelection() {
            var v = drives.SelectedItem as Volume;
            format.Enabled = !busy && !demo && v != null && v.Allowed;
            format.Text = Ui.T(demo || Volumes.IsAdmin ? "Formatear en FAT32" : "Continuar como administrador");
            if (v == null) {
                detail.Text = Ui.T("Conecta una unidad y pulsa Actualizar.");
                protection.Text = Ui.T("Selecciona el volumen que quieres preparar.");
                return;
            }
            // PartitionStyle 2 shows as GPT and any other value as MBR. A negative Free shows a
            // dash instead of a size.
            detail.Text = v.Model + "  ·  " + Ui.T("Disco") + " " + v.Disk + "  ·  " + (v.PartitionStyle == 2 ? "GPT" : "MBR") + "\n" +
                Ui.T("Capacidad:") + " " + Volume.Human(v.Size) + "     " + Ui.T("Libre:") + " " + (v.Free < 0 ? "—" : Volume.Human(v.Free)) + "\n" +
                Ui.T("Formato actual:") + " " + Ui.Error(v.FileSystem) + "     " + Ui.T("Sector:") + " " + v.SectorSize + " bytes";
            // The protection line shows either compatibility in green or the volume's Blocked
            // reason in the warning color.
            protection.Text = "●  " + (v.Allowed ? Ui.T("Compatible con FAT32") : Ui.Error(v.Blocked));
            protection.ForeColor = v.Allowed ? Ui.Green : Ui.Warning;
            detail.BackColor = protection.BackColor = Ui.Surface;
        }
        public void SetDemo() {
            // The sample is 68719476736 bytes, which is 64 GiB, with 51 GiB free and 512-byte
            // sectors.
            drives.Items.Clear(); drives.Items.Add(new Volume { Letter = "E:", Label = "MI PENDRIVE", Size = 68719476736, Free = 54760833024, Disk = 2, Model = "USB Flash Drive", FileSystem = "exFAT", SectorSize = 512, PartitionStyle = 1 });
            drives.SelectedIndex = 0; status.Text = Ui.T("Vista de demostración · no realiza operaciones de disco.");
        }
        private async System.Threading.Tasks.Task RefreshDrives() {
            if (demo) { SetDemo(); return; }
            // The selection is remembered by Fingerprint, so the same volume can be reselected
            // among the freshly scanned objects.
            var previous = (drives.SelectedItem as Volume)?.Fingerprint; SetBusy(true); status.Text = Ui.T("Consultando unidades y protecciones de Windows…");
            try {
                // Volumes.Scan runs off the UI thread; the list is filled after the await, back on
                // the UI thread.
                var volumes = await System.Threading.Tasks.Task.Run(() => Volumes.Scan());
                drives.Items.Clear(); foreach (var v in volumes) drives.Items.Add(v);
                // FirstOrDefault gives null when the previous volume is gone or nothing was
                // selected, which leaves no selection and shows the placeholder.
                drives.SelectedItem = volumes.FirstOrDefault(v => v.Fingerprint == previous);
                status.Text = volumes.Count + Ui.T(" volumen(es) detectado(s). Selecciona una unidad.");
            } catch (Exception ex) { drives.Items.Clear(); status.Text = Ui.T("No se pudieron consultar las unidades: ") + Ui.Error(ex.Message); }
            finally { SetBusy(false); }
        }

        private async System.Threading.Tasks.Task StartFormat() {
            // Re-checks the button's conditions, because the selected volume or state may have
            // changed since the button was enabled.
            var v = drives.SelectedItem as Volume; if (v == null || !v.Allowed || busy || demo) return;
            if (!Volumes.IsAdmin) { Elevate(); return; }
            // For example, "8 KiB" at index 2 becomes 8192 bytes; 0 means Automatic will choose.
            var cluster = new[] { 0, 4096, 8192, 16384, 32768 }[clusters.SelectedIndex]; string name;
            // The label and layout are computed only to validate them: an ArgumentException aborts
            // before any confirmation, and the layout results are discarded.
            try { name = Fat32.NormalizeLabel(volumeLabel.Text); if (cluster == 0) FatLayout.Automatic(v.Size, (int)v.SectorSize); else new FatLayout(v.Size, (int)v.SectorSize, cluster); }
            catch (ArgumentException ex) { MessageBox.Show(this, Ui.Error(ex.Message), Ui.T("Revisa las opciones"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Nothing is written unless the confirmation dialog returns OK.
            using (var confirm = new ConfirmForm(v, null)) if (confirm.ShowDialog(this) != DialogResult.OK) return;
            SetBusy(true); progress.Value = 0; lastProgress = -1; var completed = false;
            // Progress is created on the UI thread, so this callback updates the bar and status on
            // the UI thread.
            var report = new Progress<Tuple<int, string>>(p => { progress.Value = p.Item1; status.Text = Ui.Error(p.Item2); });
            try {
                // The worker-side callback forwards a report only when the percentage changes. A
                // new message with the same percentage is not shown, so repeated values do not
                // flood the UI.
                await System.Threading.Tasks.Task.Run(() => Volumes.Format(v, cluster, name, (p, t) => { if (p != lastProgress) { lastProgress = p; ((IProgress<Tuple<int, string>>)report).Report(Tuple.Create(p, t)); } }));
                // completed is set before the success dialog so the final status below reflects
                // the finished format.
                completed = true; using (var success = new SuccessForm(v.Letter, false)) success.ShowDialog(this);
            } catch (Exception ex) { MessageBox.Show(this, Ui.Error(ex.Message), Ui.T("No se completó el formato"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { SetBusy(false); }
            // The rescan runs after the finally block, once busy is cleared. The success text is
            // written afterwards because RefreshDrives overwrites the status line.
            await RefreshDrives(); if (completed) status.Text = Ui.T("Formato finalizado en ") + v.Letter + Ui.T(" · FAT32 listo.");
        }
    }
}
