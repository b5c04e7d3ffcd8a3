/*
 * A WPF window shows this machine's licence state and lets the user continue a trial, open the
 * purchase link, copy the machine identifier or enter a key to activate. The constructor stores
 * the status and machine id, shows the assembly version, then calls RefreshUi. RefreshUi first
 * restores default control states through ResetUi and then applies one of five states in priority
 * order: active remote licence, blocked remote link, local activation, running trial, expired
 * trial. The button handlers set DialogResult and close the window, and callers read DialogResult
 * together with ContinueWithoutActivation.
 */
using System;
using System.Windows;

namespace EvviLin.Licensing
{
    public partial class ActivationDialog : Window
    {
        private readonly LicenseStatus _status;
        private readonly string _machineId;

        /// <summary>
        /// Only the continue-trial button sets this to true, while activation also closes with
        /// DialogResult true, so a caller needs both values to tell a trial continuation from a
        /// successful activation.
        /// </summary>
        public bool ContinueWithoutActivation { get; private set; }

        public ActivationDialog(LicenseStatus status, string machineId)
        {
            InitializeComponent();

            // Null arguments are replaced so RefreshUi and the clipboard handler never dereference
            // null; with a fresh LicenseStatus, that object alone decides which state is shown.
            _status = status ?? new LicenseStatus();
            _machineId = machineId ?? string.Empty;

            VersionTextBlock.Text = "BELRAVEL Electric Tools • Versão " + ObterVersaoInstalada();

            RefreshUi();
        }

        /// <summary>
        /// Version.Build is -1 when the assembly version has no build part, so 2.4.1 prints as
        /// "2.4.1" and 2.4 as "2.4"; a missing version or any exception yields "-", so the
        /// constructor cannot fail on the label.
        /// </summary>
        private static string ObterVersaoInstalada()
        {
            try
            {
                Version? versao = typeof(ActivationDialog).Assembly.GetName().Version;

                if (versao is null)
                    return "-";

                return versao.Build >= 0
                    ? $"{versao.Major}.{versao.Minor}.{versao.Build}"
                    : $"{versao.Major}.{versao.Minor}";
            }
            catch
            {
                return "-";
            }
        }

        private void RefreshUi()
        {
            // A single timestamp feeds both the remaining-days count and the trial check below, so
            // both judge the same moment.
            DateTime utcNow = DateTime.UtcNow;
            int remainingTrialDays = _status.RemainingTrialDays(utcNow);
            // Defaults are applied before the branches, so each branch only sets what differs; the
            // trial and expired branches rely on this for the key box being enabled and the button
            // reading "Ativar".
            ResetUi();
            bool remoteLicenseLinked = !string.IsNullOrWhiteSpace(_status.RemoteLicenseId);
            // Trimming and lower-casing let a value such as " Revoked " match the literal
            // comparisons here and in BuildRemoteBlockedTitle.
            string remoteStatus = (_status.RemoteStatus ?? string.Empty).Trim().ToLowerInvariant();
            // A block needs a non-blank remote licence id, so a status of "expired" without a
            // licence id falls through to the local-activation or trial branches.
            bool hasRemoteBlock = remoteLicenseLinked &&
                (_status.RemoteRevoked || remoteStatus == "suspended" || remoteStatus == "revoked" || remoteStatus == "expired" || remoteStatus == "blocked");

            // Branch order sets priority: an active remote licence wins over a remote block, a
            // block over local activation, and local activation over the trial states.
            if (LicenseManager.HasActiveRemoteLicense(_status))
            {
                StatusTextBlock.Text = "Licença remota ativa.";
                InfoTextBlock.Text = "Esta máquina está vinculada e autorizada pela licença remota do BELRAVEL.";

                ContinueTrialButton.Visibility = Visibility.Collapsed;
                BuyLicenseButton.Visibility = Visibility.Collapsed;
                ActivateButton.Visibility = Visibility.Collapsed;
                ActivationCodeCard.Visibility = Visibility.Collapsed;
            }
            else if (hasRemoteBlock)
            {
                string remoteMessage = (_status.RemoteMessage ?? string.Empty).Trim();
                StatusTextBlock.Text = !string.IsNullOrWhiteSpace(remoteMessage)
                    ? remoteMessage
                    : BuildRemoteBlockedTitle(remoteStatus);
                InfoTextBlock.Text = "Esta máquina possui um vínculo remoto que não está autorizado. Se a licença já foi regularizada pelo administrador, feche e abra novamente esta tela para revalidar. Você também pode informar outra chave BELRAVEL-LIC válida.";

                ContinueTrialButton.Visibility = Visibility.Collapsed;

                BuyLicenseButton.Visibility = Visibility.Visible;
                BuyLicenseButton.IsEnabled = true;

                ActivateButton.Visibility = Visibility.Visible;
                ActivateButton.Content = "Ativar";
                ActivationCodeCard.Visibility = Visibility.Visible;
                // A key typed here only goes anywhere when the remote service is configured for
                // activation, so both the box and the button follow that flag.
                LicenseCodeTextBox.IsEnabled = RemoteLicenseService.IsConfiguredForActivation;
                ActivateButton.IsEnabled = RemoteLicenseService.IsConfiguredForActivation;
            }
            else if (_status.IsActivated)
            {
                StatusTextBlock.Text = "Licença local ativada com sucesso.";
                ContinueTrialButton.Visibility = Visibility.Collapsed;
                BuyLicenseButton.Visibility = Visibility.Collapsed;

                // With a local activation already in place, the key card is reused to link a
                // remote key, and the button text changes to "Vincular"; without remote
                // configuration the card is hidden entirely.
                if (RemoteLicenseService.IsConfiguredForActivation)
                {
                    ActivationCodeCard.Visibility = Visibility.Visible;
                    LicenseCodeTextBox.IsEnabled = true;
                    ActivateButton.Visibility = Visibility.Visible;
                    ActivateButton.IsEnabled = true;
                    ActivateButton.Content = "Vincular";
                    InfoTextBlock.Text = "A licença local continua preservada. Você pode vincular uma chave remota BELRAVEL-LIC nesta máquina.";
                }
                else
                {
                    ActivationCodeCard.Visibility = Visibility.Collapsed;
                    ActivateButton.Visibility = Visibility.Collapsed;
                    InfoTextBlock.Text = "O plugin está liberado para uso nesta máquina.";
                }
            }
            else if (_status.IsTrialActive(utcNow))
            {
                // The day count comes from the same utcNow as the IsTrialActive check, so the
                // number shown matches the branch taken.
                StatusTextBlock.Text = $"Seu período de teste está ativo. Dias restantes: {remainingTrialDays}.";
                ContinueTrialButton.Visibility = Visibility.Visible;
                ContinueTrialButton.IsEnabled = true;

                BuyLicenseButton.Visibility = Visibility.Visible;

                ActivateButton.Visibility = Visibility.Visible;
                ActivationCodeCard.Visibility = Visibility.Visible;

                InfoTextBlock.Text =
                    "Você pode continuar usando o teste até o vencimento ou ativar uma licença. Após a compra, use a chave de licença recebida para ativar nesta máquina.";
            }
            else
            {
                StatusTextBlock.Text = "Seu período de teste expirou.";
                ContinueTrialButton.Visibility = Visibility.Collapsed;

                BuyLicenseButton.Visibility = Visibility.Visible;

                ActivateButton.Visibility = Visibility.Visible;
                ActivationCodeCard.Visibility = Visibility.Visible;

                InfoTextBlock.Text =
                    "O período de teste terminou. Para continuar, compre uma licença e use a chave recebida para ativar nesta máquina.";
            }
        }

        private void ResetUi()
        {
            ContinueTrialButton.Visibility = Visibility.Collapsed;
            ContinueTrialButton.IsEnabled = false;

            BuyLicenseButton.Visibility = Visibility.Visible;
            BuyLicenseButton.IsEnabled = true;

            ActivateButton.Visibility = Visibility.Visible;
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Ativar";
            ActivationCodeCard.Visibility = Visibility.Visible;
            LicenseCodeTextBox.IsEnabled = true;
        }

        /// <summary>
        /// This title is used only when the server sent no message. A block raised only by
        /// RemoteRevoked, with a status outside the four known values, falls to the default generic
        /// title.
        /// </summary>
        private static string BuildRemoteBlockedTitle(string remoteStatus)
        {
            switch (remoteStatus)
            {
                case "suspended":
                    return "Licença suspensa pelo administrador.";
                case "revoked":
                    return "Licença desativada para esta máquina.";
                case "expired":
                    return "Licença expirada.";
                case "blocked":
                    return "Licença bloqueada pelo administrador.";
                default:
                    return "Licença remota não autorizada.";
            }
        }

        private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard, so the
                // catch shows a warning instead of letting the exception escape the click.
                Clipboard.SetText(_machineId);
                MessageBox.Show(
                    "Identificador da máquina copiado para o suporte.",
                    "BELRAVEL Electric Tools",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch
            {
                MessageBox.Show(
                    "Não foi possível copiar o ID da máquina.",
                    "BELRAVEL Electric Tools",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            LicenseManager.OpenPurchaseLink();
        }

        private void ContinueTrialButton_Click(object sender, RoutedEventArgs e)
        {
            ContinueWithoutActivation = true;
            DialogResult = true;
            Close();
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes empty and surrounding spaces are removed before the key is
            // validated and sent.
            string code = LicenseCodeTextBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(
                    "Digite a chave da licença.",
                    "BELRAVEL Electric Tools",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // On failure the dialog stays open with the key still typed, so the user can correct
            // it; the text shown is whatever LicenseManager reports.
            if (!LicenseManager.TryActivate(code, out string message))
            {
                MessageBox.Show(
                    message,
                    "BELRAVEL Electric Tools",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(
                "Licença ativada com sucesso.",
                "BELRAVEL Electric Tools",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This overrides only text and visibility and does not call RefreshUi, which runs only in
        /// the constructor, so the override stays in place. A space is inserted after reason, so
        /// reason should end in punctuation, for example "Teste expirado." followed by the fixed
        /// sentence.
        /// </summary>
        public void ForceActivationMessage(string reason)
        {
            StatusTextBlock.Text = "Ativação necessária.";
            ContinueTrialButton.IsEnabled = false;
            ContinueTrialButton.Visibility = Visibility.Collapsed;
            BuyLicenseButton.Visibility = Visibility.Visible;
            ActivateButton.Visibility = Visibility.Visible;
            ActivationCodeCard.Visibility = Visibility.Visible;
            InfoTextBlock.Text = reason + " Após a compra, use a chave de licença recebida para ativar nesta máquina.";
        }
    }
}
