/*
 * Drives the till's update popup flow. A yes/no popup shows the running version, any newer staged
 * logic folder and the outcome of the last check. On "yes", it runs the updater's CheckNow on a
 * worker thread and waits up to ManualWaitSeconds. A result that arrives within the wait is
 * logged, summarized into the remembered last-check line and shown in an ok or error popup chosen
 * by status; a slower check keeps running, and its eventual result only updates the remembered
 * line. The staged version comes from LogicLoader.ListVersionFolders and is cached for five
 * minutes under one shared lock, and each check that completes with a result clears that cache so
 * the next read rescans.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Talnomex.IikoFront.Update
{
    internal sealed class TalnomexUpdatePanel : IDisposable
    {
        /// <summary>
        /// How long the caller's thread blocks on a manual check. Past this, the check is left
        /// running and the user is told it continues in the background.
        /// </summary>
        private const int ManualWaitSeconds = 25;
        private readonly LogicLoader loader;
        private readonly LogicUpdater updater;
        /// <summary>
        /// Stays null when TalnomexVersion.Value does not parse. In that case StagedVersion reports
        /// nothing staged.
        /// </summary>
        private readonly Version runningVersion;
        /// <summary>
        /// Guards stagedVersion, stagedCheckedUtc and lastCheckLine, which the caller's thread and
        /// the background continuations can both touch.
        /// </summary>
        private readonly object gate = new object();
        private string stagedVersion;
        /// <summary>
        /// MinValue makes the first StagedVersion call scan the folders at once. InvalidateStaged
        /// resets it to this value to force a rescan.
        /// </summary>
        private DateTime stagedCheckedUtc = DateTime.MinValue;
        private static readonly TimeSpan StagedRecheckInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Null until a check finishes or is moved to the background. While it is null, BuildBody
        /// leaves the last-check line out.
        /// </summary>
        private string lastCheckLine;

        public TalnomexUpdatePanel(string pluginDirectory)
        {
            loader = new LogicLoader(pluginDirectory);
            // The TryParse result is ignored, so a bad version string leaves runningVersion null,
            // and the updater is built with that null.
            Version.TryParse(TalnomexVersion.Value, out runningVersion);
            updater = new LogicUpdater(loader, runningVersion);
        }

        /// <summary>
        /// Empty unless StagedVersion finds a logic folder newer than the running version. Reading
        /// it may trigger a folder scan when the cache is older than five minutes.
        /// </summary>
        public string TitleSuffix
        {
            get
            {
                var staged = StagedVersion();
                return staged != null
                    ? " · обновление " + staged + " готово"
                    : string.Empty;
            }
        }

        /// <summary>
        /// The check runs only after the user confirms. A false from TryShowYesNo covers a "no", a
        /// missing view manager and a popup that threw.
        /// </summary>
        public void Show(IViewManager vm)
        {
            try
            {
                if (!TryShowYesNo(vm, BuildBody()))
                {
                    return;
                }

                RunManualCheck(vm);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: unhandled error in the updates view.", ex);
                TryShowError(vm, "Не удалось открыть экран обновлений Talnomex.");
            }
        }

        /// <summary>
        /// Builds the message in this order: the current version line, an optional staged-update
        /// notice, an optional last-check line, then the question. Each optional part is preceded
        /// by a blank line.
        /// </summary>
        private string BuildBody()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Текущая версия: " + TalnomexVersionInfo.VersionsLine);

            var staged = StagedVersion();
            if (staged != null)
            {
                builder.AppendLine();
                builder.AppendLine("Обновление " + staged + " загружено, применится после перезапуска iikoFront.");
            }

            string last;
            // Read under the lock because a background continuation may be writing this line at
            // the same moment.
            lock (gate)
            {
                last = lastCheckLine;
            }

            if (last != null)
            {
                builder.AppendLine();
                builder.AppendLine(last);
            }

            builder.AppendLine();
            builder.Append("Проверить обновления сейчас?");
            return builder.ToString();
        }

        /// <summary>
        /// Blocks the calling thread for at most ManualWaitSeconds. Every failure path logs and
        /// shows an error popup instead of throwing.
        /// </summary>
        private void RunManualCheck(IViewManager vm)
        {
            PluginContext.Log.Info("Talnomex: manual update check requested from the till.");

            try
            {
                // A failure to set the progress caption is only logged, and the check still
                // proceeds.
                if (vm != null)
                {
                    vm.ChangeProgressBarMessage("Проверяем обновления Talnomex…");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex: could not set the progress caption. " + ex.Message);
            }

            Task<UpdateCheckResult> task;
            try
            {
                // Running on the thread pool is what lets the wait below time out while the check
                // keeps going.
                task = Task.Run(() => updater.CheckNow());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: could not start the manual update check.", ex);
                TryShowError(vm, "Не удалось запустить проверку обновлений. Попробуйте позже.");
                return;
            }

            bool finished;
            try
            {
                // Returns false if the check is still running after 25 seconds. Throws if the
                // check faulted within that window, which is handled as a failed check.
                finished = task.Wait(TimeSpan.FromSeconds(ManualWaitSeconds));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: manual update check failed.", ex);
                TryShowError(vm, "Проверка обновлений не выполнена. Попробуйте позже.");
                return;
            }

            if (!finished)
            {
                // Records a "still running" phrase now. The success continuation attached next
                // overwrites it once the check completes.
                Remember("проверка идёт в фоне");
                ObserveInBackground(task);
                TryShowOk(
                    vm,
                    "Проверка запущена, загрузка продолжается в фоне." + Environment.NewLine + Environment.NewLine +
                    "Если обновление скачается, оно применится после перезапуска iikoFront. " +
                    "Загляните сюда ещё раз через несколько минут — касса всё это время работает как обычно.");
                return;
            }

            UpdateCheckResult result;
            try
            {
                // The task has already completed here, so reading Result does not block. It still
                // throws if the task faulted.
                result = task.Result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: manual update check faulted.", ex);
                TryShowError(vm, "Проверка обновлений не выполнена. Попробуйте позже.");
                return;
            }

            if (result == null)
            {
                PluginContext.Log.Error("Talnomex: manual update check returned no result.");
                TryShowError(vm, "Проверка обновлений не выполнена. Попробуйте позже.");
                return;
            }

            PluginContext.Log.Info(
                "Talnomex: manual update check finished. status=" + result.Status +
                " server=" + (result.ServerVersion ?? "?") + " local=" + (result.NewestLocalVersion ?? "?") +
                " detail=" + (result.TechnicalDetail ?? "-"));

            // Clears the staged cache before the popup so the next BuildBody or TitleSuffix
            // rescans the folders and picks up a version this check may have just downloaded.
            InvalidateStaged();
            Remember(ShortSummary(result));
            ShowOutcome(vm, result);
        }

        private void ObserveInBackground(Task<UpdateCheckResult> task)
        {
            try
            {
                // Reading Exception marks a fault as observed. This continuation neither logs nor
                // updates lastCheckLine, so after a fault the "still running" phrase stays.
                task.ContinueWith(
                    t => { var ignored = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                // Does the same bookkeeping as the foreground path after a completed check, but
                // shows no popup.
                task.ContinueWith(
                    t =>
                    {
                        InvalidateStaged();
                        Remember(ShortSummary(t.Result));
                    },
                    TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex: could not attach the background observer. " + ex.Message);
            }
        }

        /// <summary>
        /// UpToDate, Downloaded, AlreadyStaged and Busy get an ok popup, the other statuses an
        /// error popup. The version shown falls back through Or: Downloaded prefers the server
        /// version, then the newest local one, then the running one, while AlreadyStaged tries the
        /// newest local one first. For example, Downloaded with a null server version and newest
        /// local "2.1.0" shows "2.1.0", and with both blank it shows the running version.
        /// </summary>
        private void ShowOutcome(IViewManager vm, UpdateCheckResult result)
        {
            var local = TalnomexVersion.Value;
            var server = result.ServerVersion;
            var newestLocal = result.NewestLocalVersion;

            switch (result.Status)
            {
                case UpdateCheckStatus.UpToDate:
                    TryShowOk(vm,
                        "Установлена последняя версия — обновлять нечего." + Environment.NewLine + Environment.NewLine +
                        "На сервере: " + Or(server, "") + Environment.NewLine +
                        "На кассе: " + Or(newestLocal, local));
                    return;
                case UpdateCheckStatus.Downloaded:
                    TryShowOk(vm,
                        "Обновление " + Or(server, Or(newestLocal, local)) + " загружено, применится после перезапуска iikoFront." + Environment.NewLine + Environment.NewLine +
                        "Сейчас касса работает на версии " + local + ". Прерывать смену не нужно: обновление встанет само при следующем запуске iikoFront.");
                    return;
                case UpdateCheckStatus.AlreadyStaged:
                    TryShowOk(vm,
                        "Обновление " + Or(newestLocal, Or(server, local)) + " было загружено раньше и ждёт перезапуска iikoFront." + Environment.NewLine + Environment.NewLine +
                        "Сейчас касса работает на версии " + local + ". Скачивать больше нечего — нужен только перезапуск iikoFront, когда будет удобно.");
                    return;
                case UpdateCheckStatus.NetworkError:
                    TryShowError(vm,
                        "Не удалось связаться с сервером обновлений Talnomex." + Environment.NewLine + Environment.NewLine +
                        "Проверьте интернет на кассе и повторите позже. Касса работает как обычно, на версии " + local + ".");
                    return;
                case UpdateCheckStatus.ManifestInvalid:
                    TryShowError(vm,
                        "Сервер обновлений ответил некорректно — обновление не установлено." + Environment.NewLine + Environment.NewLine +
                        "Касса работает как обычно, на версии " + local + ". Повторять попытку бессмысленно — сообщите в поддержку Talnomex.");
                    return;
                case UpdateCheckStatus.HashMismatch:
                    TryShowError(vm,
                        (server == null
                            ? "Файл обновления не прошёл проверку целостности и отклонён."
                            : "Файл обновления " + server + " не прошёл проверку целостности и отклонён.") +
                        Environment.NewLine + Environment.NewLine +
                        "Это не сбой связи: файл повреждён или подменён. Повторять попытку не нужно — сообщите в поддержку Talnomex. Касса работает как обычно, на версии " + local + ".");
                    return;
                case UpdateCheckStatus.DownloadFailed:
                    TryShowError(vm,
                        (server == null ? "Не удалось загрузить обновление." : "Не удалось загрузить обновление " + server + ".") +
                        Environment.NewLine + Environment.NewLine +
                        "Касса работает как обычно, на версии " + local + ". Попробуйте позже; если не проходит и дальше — сообщите в поддержку Talnomex.");
                    return;
                case UpdateCheckStatus.Busy:
                    TryShowOk(vm,
                        "Проверка обновлений уже выполняется." + Environment.NewLine + Environment.NewLine +
                        "Подождите минуту и повторите.");
                    return;
                default:
                    TryShowError(vm, "Проверка обновлений завершилась неизвестным результатом. Сообщите в поддержку Talnomex.");
                    return;
            }
        }

        /// <summary>
        /// Produces the short phrase stored by Remember, with one phrase per status. Downloaded
        /// includes the server version when it is known.
        /// </summary>
        private static string ShortSummary(UpdateCheckResult result)
        {
            switch (result.Status)
            {
                case UpdateCheckStatus.UpToDate:
                    return "обновлений нет";
                case UpdateCheckStatus.Downloaded:
                    return result.ServerVersion != null
                        ? "загружено обновление " + result.ServerVersion
                        : "обновление загружено";
                case UpdateCheckStatus.AlreadyStaged:
                    return "обновление уже было загружено";
                case UpdateCheckStatus.NetworkError:
                    return "нет связи с сервером обновлений";
                case UpdateCheckStatus.ManifestInvalid:
                    return "сервер прислал некорректные данные";
                case UpdateCheckStatus.HashMismatch:
                    return "не пройдена проверка целостности";
                case UpdateCheckStatus.DownloadFailed:
                    return "не удалось загрузить обновление";
                case UpdateCheckStatus.Busy:
                    return "проверка уже выполнялась";
                default:
                    return "результат неизвестен";
            }
        }

        /// <summary>
        /// Stamps the phrase with the local clock in HH:mm form; a check finishing at 14:05 gives
        /// "14:05". The line is built outside the lock, and only the assignment is locked.
        /// </summary>
        private void Remember(string phrase)
        {
            var line = "Последняя проверка: " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) + " — " + phrase + ".";
            lock (gate)
            {
                lastCheckLine = line;
            }
        }

        /// <summary>
        /// Returns the cached value for five minutes after a scan. For example, a scan at 10:00 is
        /// reused at 10:03 and redone at 10:06. The cached value is cleared before each rescan, so
        /// a null running version yields null until the next interval. The scan runs inside the
        /// lock, so concurrent callers wait for it.
        /// </summary>
        private string StagedVersion()
        {
            try
            {
                lock (gate)
                {
                    var now = DateTime.UtcNow;
                    if (now - stagedCheckedUtc < StagedRecheckInterval)
                    {
                        return stagedVersion;
                    }

                    stagedCheckedUtc = now;
                    stagedVersion = null;

                    if (runningVersion == null)
                    {
                        return null;
                    }

                    var folders = loader.ListVersionFolders();
                    // ListVersionFolders sorts newest first, so index 0 holds the highest version.
                    // Only a version strictly greater than the running one counts as staged; an
                    // equal one does not.
                    if (folders.Count > 0 && folders[0].Version > runningVersion)
                    {
                        stagedVersion = folders[0].Version.ToString();
                    }

                    return stagedVersion;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex: could not read the staged update state. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Leaves stagedVersion as it is and only forces the next StagedVersion call to rescan.
        /// </summary>
        private void InvalidateStaged()
        {
            lock (gate)
            {
                stagedCheckedUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Treats whitespace like null, so Or("  ", "1.0") returns "1.0".
        /// </summary>
        private static string Or(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static void TryShowOk(IViewManager vm, string message)
        {
            try
            {
                if (vm != null)
                {
                    vm.ShowOkPopup(TalnomexVersionInfo.DialogTitle, message);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: failed to show the updates ok popup.", ex);
            }
        }

        private static void TryShowError(IViewManager vm, string message)
        {
            try
            {
                if (vm != null)
                {
                    vm.ShowErrorPopup(TalnomexVersionInfo.DialogTitle, message);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: failed to show the updates error popup.", ex);
            }
        }

        /// <summary>
        /// A null view manager or a popup that throws yields false, so Show treats both as a
        /// decline.
        /// </summary>
        private static bool TryShowYesNo(IViewManager vm, string message)
        {
            try
            {
                return vm != null && vm.ShowYesNoPopup(TalnomexVersionInfo.DialogTitle, message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: failed to show the updates confirmation popup.", ex);
                return false;
            }
        }

        /// <summary>
        /// Disposal errors are logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                updater.Dispose();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: error disposing the updates view.", ex);
            }
        }
    }
}
