using System;
using System.Drawing;
using System.Windows.Forms;

namespace alvobex
{
    public class FirstUseForm : Form
    {
        private readonly Pipe.Controller Controller;
        private TextBox KeyTextBox;
        private TextBox KeyClientTextBox;
        private Button AssociateButton;
        private Label ErrorLabel;

        public FirstUseForm(Pipe.Controller controller)
        {
            Controller = controller;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "ELVALIX Client " + ElvalixUi.VERSION + " - Première utilisation";
            ClientSize = new Size(440, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Text = "Associez cet ordinateur à votre compte ELVALIX.", Location = new Point(12, 12), Size = new Size(416, 20) });

            Controls.Add(new Label { Text = "Clé d'association (groupe:secret) :", Location = new Point(12, 42), Size = new Size(416, 20) });
            KeyTextBox = new TextBox { Name = "KeyTextBox", Location = new Point(12, 64), Size = new Size(416, 22) };
            Controls.Add(KeyTextBox);

            Controls.Add(new Label { Text = "Clé du client (facultative) :", Location = new Point(12, 96), Size = new Size(416, 20) });
            KeyClientTextBox = new TextBox { Name = "KeyClientTextBox", Location = new Point(12, 118), Size = new Size(416, 22) };
            Controls.Add(KeyClientTextBox);

            AssociateButton = new Button { Name = "AssociateButton", Text = "Associer", Location = new Point(328, 152), Size = new Size(100, 26) };
            AssociateButton.Click += AssociateButton_Click;
            Controls.Add(AssociateButton);
            AcceptButton = AssociateButton;

            ErrorLabel = new Label { Name = "ErrorLabel", Location = new Point(12, 188), Size = new Size(416, 52), ForeColor = Color.Firebrick };
            Controls.Add(ErrorLabel);
        }

        private void AssociateButton_Click(object sender, EventArgs e)
        {
            // Attente de la réponse du service (ShowErrorMessage en cas de refus)
            AssociateButton.Enabled = false;
            ErrorLabel.Text = "";
            Controller.Associate(KeyTextBox.Text.Trim(), KeyClientTextBox.Text.Trim());
        }

        public void ShowErrorMessage(string reason)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => ShowErrorMessage(reason)));
                return;
            }

            switch (reason)
            {
                case "alreadyAssociated":
                    ErrorLabel.Text = "Cet ordinateur est déjà associé.";
                    break;
                case "databaseNotReady":
                    ErrorLabel.Text = "La base de données n'est pas encore prête. Veuillez réessayer dans quelques instants.";
                    break;
                case "invalidKeyFormat":
                    ErrorLabel.Text = "La clé d'association est invalide : elle doit être de la forme groupe:secret.";
                    break;
                case "equipmentNotInit":
                    ErrorLabel.Text = "L'équipement n'est pas encore initialisé. Veuillez réessayer dans quelques instants.";
                    break;
                case "serverUnknownGroup":
                    ErrorLabel.Text = "Le groupe de cette clé d'association est inconnu du serveur. Veuillez vérifier la clé.";
                    break;
                case "serverUnknownError":
                    ErrorLabel.Text = "Le serveur a refusé l'association pour une raison inconnue.";
                    break;
                case "responseQueryError":
                    ErrorLabel.Text = "La réponse du serveur est invalide. Veuillez réessayer.";
                    break;
                case "clientDisconnected":
                    ErrorLabel.Text = "Le service n'est pas connecté au serveur ELVALIX. Vérifiez la connexion Internet puis réessayez.";
                    break;
                case "unexpectedDisconnect":
                    ErrorLabel.Text = "La connexion au serveur a été interrompue. Veuillez réessayer.";
                    break;
                default:
                    ErrorLabel.Text = reason;
                    break;
            }

            AssociateButton.Enabled = true;
        }
    }
}
