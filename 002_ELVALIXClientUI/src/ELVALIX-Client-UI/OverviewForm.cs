using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace alvobex
{
    public class OverviewForm : Form
    {
        // Clé envoyée par le service, libellé affiché
        private static readonly string[,] SynchronizationNames =
        {
            { "equipment", "Équipements" },
            { "alarm", "Alarmes" },
            { "performance", "Performances" },
            { "parameter", "Paramètres" }
        };

        private readonly ElvalixUi Ui;
        private readonly Dictionary<string, Label> SynchronizationLabels = new Dictionary<string, Label>();
        private Label DatabaseLabel;
        private Label DockClientStatusLabel;
        private TextBox BackupDirPathTextBox;
        private Button BackupDirPathBrowseButton;
        private Button BackupDirPathButton;
        private Label BackupDirPathMessageLabel;

        public OverviewForm(ElvalixUi ui)
        {
            Ui = ui;
            InitializeComponent();

            // Invisible jusqu'à la fin de l'initialisation (Application.Run affiche la fenêtre dès le départ)
            Opacity = 0;
            ShowInTaskbar = false;

            // Le handle doit exister avant que le thread du pipe n'appelle Invoke
            CreateHandle();
        }

        private void InitializeComponent()
        {
            Text = "ELVALIX Client " + ElvalixUi.VERSION;
            ClientSize = new Size(520, 350);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Synchronisations
            GroupBox synchronizationsBox = new GroupBox { Text = "Synchronisations", Location = new Point(12, 12), Size = new Size(496, 120) };
            for (int i = 0; i < SynchronizationNames.GetLength(0); i++)
            {
                string key = SynchronizationNames[i, 0];
                int y = 24 + i * 22;

                synchronizationsBox.Controls.Add(new Label { Text = SynchronizationNames[i, 1] + " :", Location = new Point(12, y), Size = new Size(110, 20) });

                Label stateLabel = new Label
                {
                    Name = char.ToUpper(key[0]) + key.Substring(1) + "SyncLabel",
                    Text = "Inconnu",
                    Location = new Point(130, y),
                    Size = new Size(350, 20)
                };
                SynchronizationLabels[key] = stateLabel;
                synchronizationsBox.Controls.Add(stateLabel);
            }

            // Base de données et serveur
            GroupBox serviceBox = new GroupBox { Text = "Service", Location = new Point(12, 140), Size = new Size(496, 74) };
            serviceBox.Controls.Add(new Label { Text = "Base de données :", Location = new Point(12, 24), Size = new Size(110, 20) });
            DatabaseLabel = new Label { Name = "DatabaseLabel", Text = "Inconnue", Location = new Point(130, 24), Size = new Size(350, 20) };
            serviceBox.Controls.Add(DatabaseLabel);
            serviceBox.Controls.Add(new Label { Text = "Serveur :", Location = new Point(12, 46), Size = new Size(110, 20) });
            DockClientStatusLabel = new Label { Name = "DockClientStatusLabel", Text = "Inconnu", Location = new Point(130, 46), Size = new Size(350, 20) };
            serviceBox.Controls.Add(DockClientStatusLabel);

            // Dossier des sauvegardes
            GroupBox backupBox = new GroupBox { Text = "Sauvegardes de la base de données", Location = new Point(12, 222), Size = new Size(496, 116) };
            backupBox.Controls.Add(new Label { Text = "Dossier des sauvegardes :", Location = new Point(12, 24), Size = new Size(300, 20) });
            BackupDirPathTextBox = new TextBox { Name = "BackupDirPathTextBox", Location = new Point(12, 46), Size = new Size(290, 22), ReadOnly = true };
            backupBox.Controls.Add(BackupDirPathTextBox);
            BackupDirPathBrowseButton = new Button { Name = "BackupDirPathBrowseButton", Text = "Parcourir…", Location = new Point(308, 45), Size = new Size(86, 24), Visible = false };
            BackupDirPathBrowseButton.Click += BackupDirPathBrowseButton_Click;
            backupBox.Controls.Add(BackupDirPathBrowseButton);
            BackupDirPathButton = new Button { Name = "BackupDirPathButton", Text = "Enregistrer", Location = new Point(400, 45), Size = new Size(86, 24), Visible = false };
            BackupDirPathButton.Click += BackupDirPathButton_Click;
            backupBox.Controls.Add(BackupDirPathButton);
            BackupDirPathMessageLabel = new Label { Name = "BackupDirPathMessageLabel", Location = new Point(12, 76), Size = new Size(474, 34) };
            backupBox.Controls.Add(BackupDirPathMessageLabel);

            Controls.Add(synchronizationsBox);
            Controls.Add(serviceBox);
            Controls.Add(backupBox);
        }

        // Reste cachée tant que l'opacité est nulle (sous Mono/X11 sans compositeur, l'opacité est ignorée)
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && Opacity > 0);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Ui.Stop();
        }

        public void SetSynchronizations(Dictionary<string, bool> synchronizations, Dictionary<string, DateTime?> synchronizationAts)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetSynchronizations(synchronizations, synchronizationAts)));
                return;
            }

            foreach (KeyValuePair<string, Label> entry in SynchronizationLabels)
            {
                bool success;
                if (synchronizations == null || !synchronizations.TryGetValue(entry.Key, out success))
                {
                    continue;
                }

                DateTime? at = null;
                if (synchronizationAts != null)
                {
                    synchronizationAts.TryGetValue(entry.Key, out at);
                }

                string text = success ? "Synchronisé" : "Non synchronisé";
                if (at.HasValue)
                {
                    DateTime time = at.Value.Kind == DateTimeKind.Utc ? at.Value.ToLocalTime() : at.Value;
                    text += " (" + time.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                }

                entry.Value.Text = text;
                entry.Value.ForeColor = success ? Color.DarkGreen : Color.Firebrick;
            }
        }

        public void SetDatabase(string version, bool ready)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetDatabase(version, ready)));
                return;
            }

            DatabaseLabel.Text = (ready ? "Prête" : "Non prête") + " (version " + (string.IsNullOrEmpty(version) ? "inconnue" : version) + ")";
            DatabaseLabel.ForeColor = ready ? Color.DarkGreen : Color.Firebrick;
        }

        public void SetDockClientStatus(string status)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetDockClientStatus(status)));
                return;
            }

            switch (status)
            {
                case "disconnected":
                    DockClientStatusLabel.Text = "Déconnecté";
                    DockClientStatusLabel.ForeColor = Color.Firebrick;
                    break;
                case "connected":
                    DockClientStatusLabel.Text = "Connecté";
                    DockClientStatusLabel.ForeColor = SystemColors.ControlText;
                    break;
                case "authenticated":
                    DockClientStatusLabel.Text = "Connecté et authentifié";
                    DockClientStatusLabel.ForeColor = Color.DarkGreen;
                    break;
                case "authenticateFailed":
                    DockClientStatusLabel.Text = "Échec de l'authentification";
                    DockClientStatusLabel.ForeColor = Color.Firebrick;
                    break;
                default:
                    DockClientStatusLabel.Text = string.IsNullOrEmpty(status) ? "Inconnu" : status;
                    DockClientStatusLabel.ForeColor = SystemColors.ControlText;
                    break;
            }
        }

        public void SetBackupSettings(string path, bool auto)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetBackupSettings(path, auto)));
                return;
            }

            // Trouvé automatiquement : lecture seule ; sinon l'utilisateur peut le choisir
            BackupDirPathTextBox.Text = path ?? "";
            BackupDirPathTextBox.ReadOnly = auto;
            BackupDirPathBrowseButton.Visible = !auto;
            BackupDirPathButton.Visible = !auto;
            BackupDirPathMessageLabel.ForeColor = SystemColors.ControlText;
            BackupDirPathMessageLabel.Text = auto
                ? "Dossier trouvé automatiquement."
                : "Le dossier n'a pas été trouvé automatiquement : veuillez l'indiquer puis cliquer sur « Enregistrer ».";
        }

        private void BackupDirPathBrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Dossier des sauvegardes de la base de données";
                if (Directory.Exists(BackupDirPathTextBox.Text))
                {
                    dialog.SelectedPath = BackupDirPathTextBox.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    BackupDirPathTextBox.Text = dialog.SelectedPath;
                    SaveBackupDirPath();
                }
            }
        }

        private void BackupDirPathButton_Click(object sender, EventArgs e)
        {
            SaveBackupDirPath();
        }

        private void SaveBackupDirPath()
        {
            string path = BackupDirPathTextBox.Text.Trim();

            if (!Directory.Exists(path))
            {
                BackupDirPathMessageLabel.ForeColor = Color.Firebrick;
                BackupDirPathMessageLabel.Text = "Ce dossier n'existe pas.";
                return;
            }

            Ui.ClientController.SetBackupSettings(path);
            BackupDirPathMessageLabel.ForeColor = Color.DarkGreen;
            BackupDirPathMessageLabel.Text = "Dossier enregistré.";
        }
    }
}
