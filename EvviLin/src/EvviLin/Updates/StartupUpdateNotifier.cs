/*
 * Runs a one-time update check in the background after Revit starts and shows its outcome from the
 * Idling event, so every dialog appears on Revit's UI thread. The first Idling tick queues the
 * check on the thread pool. Later ticks poll the volatile finished flags and show the update
 * dialog once. Choosing to download queues a second worker, whose result a later tick shows; on
 * success the user can hand the installer to the external updater. Static fields are shared
 * between the UI thread and the workers, and the handled flags let each dialog appear at most once
 * per process.
 */
using System;
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using EvviLin.Licensing;

namespace EvviLin.Updates
{
    /// <summary>
    /// Apresenta aviso de atualização no Idling do Revit, sem consultas repetidas de tela.
    /// </summary>
    internal static class StartupUpdateNotifier
    {
        /// <summary>
        /// Guards the registration state and the first-tick worker start. The download flags are
        /// read and written without it.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _initialized;
        private static bool _workerStarted;
        /// <summary>
        /// Written by the check worker and read on the UI thread. It is volatile so the idle
        /// handler's polling sees the worker's completion.
        /// </summary>
        private static volatile bool _workerFinished;
        private static bool _handled;
        /// <summary>
        /// Stays null until the check worker stores its outcome. PrepareUpdaterForExit also reads
        /// it later to pass the update's hash and version to the updater.
        /// </summary>
        private static UpdateCheckResult _result;
        /// <summary>
        /// Revit's version number, such as "2025", captured in Initialize and sent by the worker as
        /// the year for the server query.
        /// </summary>
        private static string _revitYear = string.Empty;

        /// <summary>
        /// Set when a download is queued and never cleared, so at most one download runs per
        /// process.
        /// </summary>
        private static bool _downloadStarted;
        private static volatile bool _downloadFinished;
        private static bool _downloadHandled;
        private static UpdateDownloadResult _downloadResult;

        /// <summary>
        /// Registra de forma idempotente o handler de Idling que dispara a verificação em segundo plano e os diálogos.
        /// </summary>
        public static void Initialize(UIControlledApplication app)
        {
            if (app == null) return;
            lock (Sync)
            {
                // Repeated calls return here, so OnIdling is subscribed only once.
                if (_initialized) return;
                _revitYear = app.ControlledApplication != null
                    ? (app.ControlledApplication.VersionNumber ?? string.Empty)
                    : string.Empty;
                app.Idling += OnIdling;
                _initialized = true;
            }
        }

        /// <summary>
        /// Unsubscribes the Idling handler. The worker and dialog flags stay set, so initializing
        /// again in the same process does not run another check.
        /// </summary>
        public static void Shutdown(UIControlledApplication app)
        {
            if (app == null) return;
            lock (Sync)
            {
                if (!_initialized) return;
                try
                {
                    app.Idling -= OnIdling;
                }
                catch
                {
                    // O AppDomain pode já estar encerrando durante o shutdown do Revit.
                }

                _initialized = false;
            }
        }

        /// <summary>
        /// Called on every Revit idle tick. After the first tick it only checks flags and returns,
        /// unless a result is ready and has not been shown.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (!_workerStarted)
            {
                lock (Sync)
                {
                    // Checked first without the lock to keep later ticks cheap, then again under
                    // the lock so only one check worker is ever queued.
                    if (!_workerStarted)
                    {
                        _workerStarted = true;
                        ThreadPool.QueueUserWorkItem(_ => ExecuteCheck());
                    }
                }
                // The tick that queues the check does nothing else; results are picked up on later
                // ticks.
                return;
            }

            // The download result is checked before the check result. Once _handled is set the
            // branch below always returns, so this order is what lets the download dialog appear.
            if (_downloadFinished && !_downloadHandled)
            {
                // Marked before showing, so the dialog appears at most once even if showing it
                // throws.
                _downloadHandled = true;
                ShowDownloadResult();
                return;
            }

            if (!_workerFinished || _handled) return;

            // Set before any early return, so a failed check, a missing release or an older
            // version is evaluated once and not retried this session.
            _handled = true;
            UpdateCheckResult result = _result;
            // Nothing is shown in four cases: the check failed, the worker threw (null result),
            // the server reported no release (HTTP 404), or no update data came back.
            if (result == null || !result.Success || result.NoReleasePublished || result.Update == null)
            {
                return;
            }

            UpdateInfo update = result.Update;
            // This is also false when either version string cannot be parsed, so an unparsable
            // version shows no prompt.
            if (!update.IsNewerThanInstalled) return;

            try
            {
                var dialog = new TaskDialog("BELRAVEL Electric Tools - Atualização");
                dialog.MainInstruction = "Nova versão do BELRAVEL Electric Tools disponível";
                // The important-update line appears when the server marks the release mandatory or
                // the installed version is below the published minimum.
                dialog.MainContent =
                    "Versão instalada: " + BelravelVersion.CurrentText + "\n" +
                    "Nova versão: " + update.LatestVersion +
                    (update.Mandatory || update.InstalledVersionBelowMinimum
                        ? "\n\nAtualização importante: esta versão contém correções ou requisitos considerados essenciais."
                        : string.Empty) +
                    (!string.IsNullOrWhiteSpace(update.ReleaseNotes)
                        ? "\n\nO que mudou:\n" + update.ReleaseNotes
                        : "\n\nO servidor não informou notas desta versão.") +
                    "\n\nA atualização é sempre interativa: nada será instalado sem sua escolha. " +
                    "Se você baixar agora, o instalador será validado e só poderá ser aberto depois que o Revit for fechado.";
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Baixar esta atualização");
                dialog.CommonButtons = TaskDialogCommonButtons.Close;
                // Only the download link starts a download. Close just ends the prompt.
                if (dialog.Show() == TaskDialogResult.CommandLink1)
                {
                    StartDownload(update);
                }
            }
            catch
            {
                // A checagem é informativa e nunca pode interromper o início do BELRAVEL.
            }
        }

        /// <summary>
        /// Runs on the UI thread from the update dialog. The flags are reset before queuing so the
        /// idle handler sees an unfinished download until the worker ends.
        /// </summary>
        private static void StartDownload(UpdateInfo update)
        {
            if (update == null || _downloadStarted) return;

            _downloadStarted = true;
            _downloadFinished = false;
            _downloadHandled = false;
            _downloadResult = null;

            // Any exception becomes a failed result carrying its message. The finally block sets
            // the finished flag in every case, so the idle handler always has a result to show.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    _downloadResult = UpdateDownloader.DownloadInstaller(update);
                }
                catch (Exception ex)
                {
                    _downloadResult = new UpdateDownloadResult
                    {
                        Success = false,
                        ErrorMessage = ex.Message
                    };
                }
                finally
                {
                    _downloadFinished = true;
                }
            });
        }

        /// <summary>
        /// Invoked from OnIdling once the download has finished. A null result shows nothing.
        /// </summary>
        private static void ShowDownloadResult()
        {
            try
            {
                UpdateDownloadResult result = _downloadResult;
                if (result == null) return;

                var dialog = new TaskDialog("BELRAVEL Electric Tools - Atualização");

                if (result.Success)
                {
                    dialog.MainInstruction = "Atualização baixada e validada";
                    dialog.MainContent =
                        "O instalador foi baixado com sucesso e o SHA-256 confere com o valor publicado pelo servidor.\n\n" +
                        "O arquivo está íntegro e pronto para uso. Você escolhe quando instalar.\n\n" +
                        "Se optar por instalar ao fechar o Revit, o BELRAVEL Updater ficará aguardando em segundo plano. " +
                        "Quando todas as instâncias do Revit forem fechadas, ele validará o arquivo novamente e abrirá o instalador.";
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Instalar quando eu fechar o Revit");
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Deixar baixada para depois");
                    dialog.CommonButtons = TaskDialogCommonButtons.Close;

                    // Only the first link prepares the updater. "Leave for later" or Close keeps
                    // the validated installer on disk with nothing scheduled.
                    if (dialog.Show() == TaskDialogResult.CommandLink1)
                    {
                        PrepareUpdaterForExit(result.InstallerPath);
                    }

                    return;
                }

                dialog.MainInstruction = "Não foi possível baixar a atualização";
                dialog.MainContent =
                    (result.ErrorMessage ?? "Falha desconhecida.") +
                    "\n\nO BELRAVEL continuará funcionando normalmente. Você poderá tentar novamente em outra sessão.";
                dialog.CommonButtons = TaskDialogCommonButtons.Close;
                dialog.Show();
            }
            catch
            {
                // Notificação de download nunca pode afetar a abertura do Revit.
            }
        }

        /// <summary>
        /// Passes the update from the original check together with the downloaded path. If the
        /// check result is null, null is passed and the launcher reports missing metadata.
        /// </summary>
        private static void PrepareUpdaterForExit(string installerPath)
        {
            try
            {
                UpdateCheckResult result = _result;
                UpdateLaunchResult launch = UpdateInstallerLauncher.PrepareInstallAfterRevitCloses(
                    result != null ? result.Update : null,
                    installerPath);

                var dialog = new TaskDialog("BELRAVEL Electric Tools - Atualização");
                if (launch.Success)
                {
                    dialog.MainInstruction = "Atualização preparada";
                    dialog.MainContent =
                        "O BELRAVEL Updater está aguardando em segundo plano.\n\n" +
                        "Continue trabalhando normalmente. Quando terminar, feche todas as janelas do Revit. " +
                        "Só então o Windows abrirá o instalador, para que você revise e confirme a atualização.";
                }
                else
                {
                    dialog.MainInstruction = "Não foi possível preparar a instalação";
                    dialog.MainContent =
                        (launch.ErrorMessage ?? "Falha desconhecida.") +
                        "\n\nO instalador baixado continua salvo e o BELRAVEL continuará funcionando normalmente.";
                }

                dialog.CommonButtons = TaskDialogCommonButtons.Close;
                dialog.Show();
            }
            catch
            {
                // O fluxo de preparo do updater nunca pode interromper o Revit.
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. An exception leaves a null result, which OnIdling treats
        /// as nothing to show. The finally block always sets the finished flag so the idle handler
        /// stops waiting.
        /// </summary>
        private static void ExecuteCheck()
        {
            try
            {
                // Dá prioridade ao carregamento inicial do Revit.
                Thread.Sleep(1500);
                _result = UpdateService.CheckLatest(_revitYear);
            }
            catch
            {
                _result = null;
            }
            finally
            {
                _workerFinished = true;
            }
        }
    }
}
