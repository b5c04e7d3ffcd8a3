using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.UI;

namespace EvviLin.Licensing
{
    /// <summary>
    /// Porta de entrada da licença: cada comando protegido chama EnsureLicenseOrTrial antes de agir.
    /// A decisão (estado local, teste, verificação remota) não usa janela; só quando nem a licença
    /// nem o teste liberam o uso a tela de ativação é aberta.
    /// </summary>
    public static class LicenseManager
    {
        private const string Titulo = "BELRAVEL Electric Tools";

        /// <summary>
        /// Última decisão tomada nesta sessão; ProtectedCommandAvailability responde a partir dela.
        /// </summary>
        private static bool? _usoPermitido;

        public static bool EnsureLicenseOrTrial()
        {
            LicenseStatus status;
            string mensagem;
            if (AvaliarUso(out status, out mensagem))
                return true;

            AbrirTelaAtivacao(status, mensagem);

            // A tela pode ter ativado uma licença; a resposta vem de uma nova avaliação.
            return AvaliarUso(out status, out mensagem);
        }

        public static void ShowActivationDialog()
        {
            LicenseStatus status;
            string mensagem;
            bool permitido = AvaliarUso(out status, out mensagem);

            AbrirTelaAtivacao(status, permitido ? string.Empty : mensagem);

            _usoPermitido = null;
        }

        public static bool HasActiveRemoteLicense(LicenseStatus status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.RemoteLicenseId))
                return false;

            DateTime agora = DateTime.UtcNow;

            return status.RemoteAuthorized &&
                   !status.RemoteRevoked &&
                   string.Equals(status.RemoteLastDecision, RemoteLicenseDecision.Authorized.ToString(), StringComparison.Ordinal) &&
                   (!status.RemoteValidUntilUtc.HasValue || agora <= status.RemoteValidUntilUtc.Value) &&
                   status.OfflineGraceUntilUtc.HasValue && agora <= status.OfflineGraceUntilUtc.Value;
        }

        public static bool TryActivate(string code, out string message)
        {
            message = string.Empty;

            string machineId = MachineFingerprint.GetMachineId();
            string remoteMachineId = MachineFingerprint.GetRemoteMachineId();

            LicenseStatus status;
            try
            {
                status = LicenseStorage.Load();
            }
            catch
            {
                // Um arquivo adulterado não impede a ativação: a chave válida grava um estado novo.
                status = new LicenseStatus
                {
                    SchemaVersion = LicensePolicy.CurrentSchemaVersion,
                    MachineId = machineId,
                    RemoteMachineId = remoteMachineId
                };
            }

            string erro;
            if (!RemoteLicenseService.TryActivateRemote(code, status, machineId, remoteMachineId, out erro))
            {
                message = string.IsNullOrWhiteSpace(erro) ? "Não foi possível ativar a licença." : erro;
                return false;
            }

            try
            {
                LicenseStorage.Save(status);
            }
            catch (Exception ex)
            {
                message = "A licença foi aceita, mas não foi possível gravá-la neste computador: " + ex.Message;
                return false;
            }

            _usoPermitido = null;
            return true;
        }

        public static void OpenPurchaseLink()
        {
            string endereco = ObterEnderecoConfigurado("PurchaseUrl");

            if (string.IsNullOrWhiteSpace(endereco))
            {
                MessageBox.Show(
                    "O endereço de compra não está configurado neste computador. Informe-o em \"PurchaseUrl\" no arquivo " +
                    RemoteLicenseClientOptions.GetConfigPath() + " ou entre em contato com o suporte do BELRAVEL Electric Tools.",
                    Titulo,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível abrir o endereço de compra: " + ex.Message,
                    Titulo,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Resposta sem janela para a disponibilidade dos botões: usa a última decisão da sessão ou
        /// avalia uma vez.
        /// </summary>
        internal static bool EstaLiberado()
        {
            if (!_usoPermitido.HasValue)
            {
                LicenseStatus status;
                string mensagem;
                AvaliarUso(out status, out mensagem);
            }

            return _usoPermitido == true;
        }

        /// <summary>
        /// Carrega o estado, inicia ou migra o teste, avalia e atualiza o estado remoto, grava e
        /// decide se o uso pode seguir. Não abre nenhuma janela.
        /// </summary>
        internal static bool AvaliarUso(out LicenseStatus status, out string mensagem)
        {
            mensagem = string.Empty;

            string machineId = MachineFingerprint.GetMachineId();
            string remoteMachineId = MachineFingerprint.GetRemoteMachineId();

            try
            {
                status = LicenseStorage.Load();
            }
            catch (Exception ex)
            {
                status = new LicenseStatus { MachineId = machineId, RemoteMachineId = remoteMachineId };
                mensagem = ex.Message;
                return Registrar(false);
            }

            // O teste começa uma única vez por máquina: o sentinela sobrevive à exclusão do arquivo
            // da licença.
            if (!status.IsTrialStarted && !status.IsActivated && string.IsNullOrWhiteSpace(status.RemoteLicenseId))
            {
                LicenseStatus extensao;
                if (TrialManager.TryCreateLegacyExtensionFromSentinel(machineId, out extensao))
                {
                    status = extensao;
                }
                else if (!TrialSentinel.IsTrialConsumed())
                {
                    status = TrialManager.EnsureTrialStarted(status, machineId);
                    TrialSentinel.MarkTrialConsumed(machineId, LicensePolicy.TrialPolicyVersion);
                }
            }

            TrialManager.ApplyCurrentPolicy(status, machineId);

            string mensagemRemota;
            RemoteLicenseDecision decisao = RemoteLicenseService.EvaluateAndRefresh(
                status,
                machineId,
                remoteMachineId,
                out mensagemRemota);

            try
            {
                LicenseStorage.Save(status);
            }
            catch
            {
                // Sem gravação o teste não se renova: o sentinela já marca o teste como usado.
            }

            if (decisao == RemoteLicenseDecision.Blocked)
            {
                mensagem = string.IsNullOrWhiteSpace(mensagemRemota) ? "Licença remota não autorizada." : mensagemRemota;
                return Registrar(false);
            }

            if (decisao == RemoteLicenseDecision.Authorized)
                return Registrar(true);

            if (status.IsActivated || status.IsTrialActive(DateTime.UtcNow))
                return Registrar(true);

            mensagem = status.IsTrialStarted
                ? "O período de teste do BELRAVEL Electric Tools terminou."
                : "O período de teste do BELRAVEL Electric Tools já foi utilizado neste computador.";
            return Registrar(false);
        }

        private static bool Registrar(bool permitido)
        {
            _usoPermitido = permitido;
            return permitido;
        }

        private static void AbrirTelaAtivacao(LicenseStatus status, string motivo)
        {
            try
            {
                MostrarActivationDialog(status, motivo);
            }
            catch (Exception ex)
            {
                TaskDialog.Show(
                    Titulo,
                    (string.IsNullOrWhiteSpace(motivo) ? string.Empty : motivo + "\n\n") +
                    "Não foi possível abrir a tela de ativação: " + ex.Message);
            }
        }

        /// <summary>
        /// Única parte com janela (WPF). Com motivo, a tela pede a ativação e não oferece seguir no
        /// teste. Fora de linha, para que a falta do WPF surja na chamada, dentro do try de quem chama.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MostrarActivationDialog(LicenseStatus status, string motivo)
        {
            ActivationDialog dialog = new ActivationDialog(status, MachineFingerprint.GetRemoteMachineId());

            if (!string.IsNullOrWhiteSpace(motivo))
                dialog.ForceActivationMessage(motivo);

            dialog.ShowDialog();
        }

        /// <summary>Um endereço web do arquivo de configuração ("PurchaseUrl", os canais de "Dúvidas?").</summary>
        internal static string ObterEnderecoConfigurado(string chave)
        {
            try
            {
                string path = RemoteLicenseClientOptions.GetConfigPath();
                if (!File.Exists(path))
                    return string.Empty;

                Dictionary<string, string> values = RemoteLicenseJson.ParseFlatObject(File.ReadAllText(path));
                string endereco = RemoteLicenseJson.GetString(values, chave).Trim();

                Uri uri;
                // Só endereços web abrem no navegador; outro texto conta como não configurado.
                if (!Uri.TryCreate(endereco, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                {
                    return string.Empty;
                }

                return uri.AbsoluteUri;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
