/*
 * Keeps the cafe's server-supplied settings available to the plugin. Start loads the last saved
 * copy from disk, then a thread-pool timer calls Refresh right away and then every
 * ConfigRefreshMinutes. Refresh asks the backend client for the config, sending the version it
 * already holds. On success it publishes a new TalnomexRuntimeConfig, updates the client's request
 * timeout, writes the cache file and retunes the timer period. Failures leave the previous config
 * in place and only show up in LastProblem when nothing usable was ever loaded. Refresh and
 * Dispose share one lock, so no refresh starts once disposal is marked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Services;
using Resto.Front.Api;

namespace Talnomex.IikoFront.Configuration
{
    /// <summary>
    /// Читает config.cache.json при Start(), затем фоновый Timer раз в N минут запрашивает конфигурацию с сервера.
    /// На сетевой или серверной ошибке оставляет последний валидный конфиг.
    /// Потокобезопасно: Refresh() можно вызывать принудительно, не дожидаясь Timer;
    /// повторные вызовы сериализуются через общий lock.
    /// </summary>
    internal sealed class TalnomexConfigProvider : IDisposable
    {
        public const string CacheFileName = "config.cache.json";

        private readonly TalnomexLocalConfig local;
        private readonly TalnomexBackendClient client;
        private readonly object refreshLock = new object();

        /// <summary>
        /// Volatile so readers on other threads see the newest config reference without taking
        /// refreshLock; a config is not changed after TryCreate builds it, so swapping the
        /// reference publishes it whole.
        /// </summary>
        private volatile TalnomexRuntimeConfig current;
        private volatile string lastProblem;
        /// <summary>
        /// True only from a successful cache load until the first successful server reply, whether
        /// a fresh config or NotModified.
        /// </summary>
        private volatile bool loadedFromCacheOnly;
        private Timer timer;
        /// <summary>
        /// Period currently given to the timer, so RescheduleIfNeeded calls Timer.Change only when
        /// the server's value differs.
        /// </summary>
        private int currentRefreshMinutes;
        private bool disposed;

        public TalnomexConfigProvider(TalnomexLocalConfig local, TalnomexBackendClient client)
        {
            this.local = local ?? throw new ArgumentNullException("local");
            this.client = client ?? throw new ArgumentNullException("client");
        }

        /// <summary>Последняя успешная конфигурация или null, если ни разу не удалось получить/прочитать.</summary>
        public TalnomexRuntimeConfig Current { get { return current; } }

        /// <summary>Текст последней проблемы или null, если всё в порядке.</summary>
        public string LastProblem { get { return lastProblem; } }

        /// <summary>true, если конфигурация получена только из кэша и сервер ни разу не ответил в этой сессии.</summary>
        public bool IsServingFromCache { get { return loadedFromCacheOnly; } }

        /// <summary>
        /// The cache is read first so the first server request already uses the cached timeout and
        /// the timer uses the cached interval; with no cache the 15-minute default applies. A due
        /// time of zero makes the first Refresh run at once on a thread-pool thread instead of
        /// blocking Start.
        /// </summary>
        public void Start()
        {
            LoadFromCache();
            currentRefreshMinutes = current != null ? current.ConfigRefreshMinutes : TalnomexRuntimeConfig.DefaultConfigRefreshMinutes;
            if (current != null)
            {
                client.TimeoutSeconds = current.RequestTimeoutSeconds;
            }

            timer = new Timer(OnTimer, null, TimeSpan.Zero, TimeSpan.FromMinutes(currentRefreshMinutes));
            PluginContext.Log.Info("Talnomex: config provider started. cached=" + (current != null ? current.ToString() : "none")
                + string.Format(CultureInfo.InvariantCulture, " refreshEvery={0}m", currentRefreshMinutes));
        }

        /// <summary>
        /// Timer callbacks run on the thread pool, where an unhandled exception would end the
        /// process, so every exception from Refresh is caught and logged here.
        /// </summary>
        private void OnTimer(object state)
        {
            try { Refresh(); }
            catch (Exception e) { PluginContext.Log.Error("Talnomex: unhandled error during config refresh.", e); }
        }

        /// <summary>
        /// Синхронный запрос конфигурации. Возвращает true, если текущий конфиг актуален относительно сервера.
        /// Потокобезопасно (повторный вызов во время выполнения ждёт окончания текущего).
        /// </summary>
        public bool Refresh()
        {
            // Serializes timer ticks and manual calls, and makes the disposed check plus the whole
            // update a single step relative to Dispose.
            lock (refreshLock)
            {
                if (disposed)
                {
                    return false;
                }

                TalnomexRuntimeConfig previous = current;
                // KnownVersion lets the server reply NotModified instead of resending an unchanged
                // config; with no config yet it is null, so a full config is requested.
                ApiOutcome<TillConfigResponse> fetch = client.FetchConfig(new TillConfigRequest
                {
                    CafeId = local.CafeId,
                    KnownVersion = previous != null ? previous.Version : null,
                    TerminalId = SafeTerminalId(),
                    PluginVersion = TalnomexBackendClient.PluginVersion,
                });

                // Transport failures are logged as warnings and server rejections as errors;
                // either way the previous config stays current.
                if (!fetch.Succeeded)
                {
                    if (fetch.IsTransportError)
                    {
                        PluginContext.Log.Warn("Talnomex: config refresh failed (transport). keeping="
                            + (previous != null ? previous.Version : "none") + " detail=" + fetch.TechnicalDetail);
                    }
                    else
                    {
                        PluginContext.Log.Error("Talnomex: config refresh rejected by the server. errorCode="
                            + (fetch.Response != null ? fetch.Response.ErrorCode : "?") + " message=" + fetch.DisplayMessage);
                    }

                    // LastProblem is set only when there is no config at all, so a terminal still
                    // running on an earlier config reports no problem.
                    if (previous == null)
                    {
                        lastProblem = fetch.DisplayMessage;
                    }

                    return false;
                }

                TillConfigResponse response = fetch.Response;
                // The server has confirmed the held version, so the config now counts as
                // server-backed and the interval is checked against it again.
                if (response.NotModified)
                {
                    loadedFromCacheOnly = false;
                    lastProblem = null;
                    RescheduleIfNeeded(previous);
                    return true;
                }

                string problem;
                // A payload that fails validation is refused here and does not replace a working
                // config.
                TalnomexRuntimeConfig fresh = TalnomexRuntimeConfig.TryCreate(response.Version, response.Config, out problem);
                if (fresh == null)
                {
                    PluginContext.Log.Error("Talnomex: server sent an unusable config (version=" + response.Version + "): " + problem + ". Keeping "
                        + (previous != null ? previous.Version : "none") + ".");
                    if (previous == null)
                    {
                        lastProblem = problem;
                    }

                    return false;
                }

                // Current is swapped before the cache write, so a failing disk write cannot hold
                // back the new settings.
                current = fresh;
                loadedFromCacheOnly = false;
                lastProblem = null;
                client.TimeoutSeconds = fresh.RequestTimeoutSeconds;
                PluginContext.Log.Info(string.Format(CultureInfo.InvariantCulture, "Talnomex: config applied. {0} ", fresh)
                    + "(previous=" + (previous != null ? previous.Version : "none") + ")");
                SaveToCache(fresh);
                RescheduleIfNeeded(fresh);
                return true;
            }
        }

        /// <summary>
        /// Runs under refreshLock when called from Refresh. The new period is also the due time:
        /// going from 15 to 30 minutes, the next tick comes 30 minutes from now, not immediately.
        /// </summary>
        private void RescheduleIfNeeded(TalnomexRuntimeConfig config)
        {
            if (config == null || timer == null || disposed)
            {
                return;
            }

            if (config.ConfigRefreshMinutes == currentRefreshMinutes)
            {
                return;
            }

            try
            {
                currentRefreshMinutes = config.ConfigRefreshMinutes;
                TimeSpan period = TimeSpan.FromMinutes(currentRefreshMinutes);
                timer.Change(period, period);
                PluginContext.Log.Info(string.Format(CultureInfo.InvariantCulture, "Talnomex: config refresh interval is now {0} minutes.", currentRefreshMinutes));
            }
            catch (ObjectDisposedException)
            {
                // Гонка с Dispose() — таймер уже уничтожен; молча выходим.
            }
        }

        /// <summary>
        /// Resolved on each access, so a PluginDirectory set later is still used.
        /// </summary>
        private static string CachePath
        {
            get { return Path.Combine(TalnomexLocalConfig.PluginDirectory, CacheFileName); }
        }

        /// <summary>
        /// A missing or unusable cache leaves current null and sets a message for the user. An
        /// unreadable or malformed file is logged and also leaves current null, so the timer's
        /// first fetch becomes the only source.
        /// </summary>
        private void LoadFromCache()
        {
            try
            {
                string path = CachePath;
                if (!File.Exists(path))
                {
                    PluginContext.Log.Info("Talnomex: no cached config on this terminal (first run).");
                    lastProblem = "Настройки ещё не получены с сервера Talnomex.";
                    return;
                }

                TillConfigCache cache;
                using (FileStream stream = File.OpenRead(path))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TillConfigCache));
                    cache = (TillConfigCache)serializer.ReadObject(stream);
                }

                // A null result leaves current null without setting LastProblem.
                if (cache == null)
                {
                    return;
                }

                string problem;
                TalnomexRuntimeConfig fromCache = TalnomexRuntimeConfig.TryCreate(cache.Version, cache.Config, out problem);
                if (fromCache == null)
                {
                    PluginContext.Log.Warn("Talnomex: cached config is unusable (" + problem + "); ignoring it.");
                    lastProblem = "Настройки ещё не получены с сервера Talnomex.";
                    return;
                }

                current = fromCache;
                loadedFromCacheOnly = true;
                lastProblem = null;
                PluginContext.Log.Info(string.Format(CultureInfo.InvariantCulture, "Talnomex: loaded cached config from {0}. {1}", cache.CachedAtUtc, fromCache));
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn(string.Format(CultureInfo.InvariantCulture, "Talnomex: could not read {0}. {1}", CacheFileName, e));
            }
        }

        /// <summary>
        /// Writes the full JSON to a .tmp file first and only then copies it over the cache, so a
        /// failure while serializing or writing leaves the previous cache file intact. Errors are
        /// logged and the temporary file is removed; the in-memory config is not affected.
        /// </summary>
        private void SaveToCache(TalnomexRuntimeConfig config)
        {
            string path = CachePath;
            string tmp = path + ".tmp";
            try
            {
                TillConfigCache cache = new TillConfigCache
                {
                    Version = config.Version,
                    CachedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Config = config.Raw,
                };

                byte[] jsonBytes;
                using (MemoryStream memory = new MemoryStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TillConfigCache));
                    serializer.WriteObject(memory, cache);
                    jsonBytes = memory.ToArray();
                }

                File.WriteAllBytes(tmp, jsonBytes);
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn("Talnomex: could not write config.cache.json. " + e.Message);
                try
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Any failure reading the host terminal yields the fixed text unknown, so the config
        /// request is still sent.
        /// </summary>
        private static string SafeTerminalId()
        {
            try
            {
                return PluginContext.Operations.GetHostTerminal().Id.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Setting disposed under the lock waits for a running Refresh to finish and makes later
        /// calls return false. Timer.Dispose(WaitHandle) signals once queued callbacks have
        /// completed, and the wait is capped at 5 seconds. It returns false if the timer was
        /// already disposed, and then there is no wait. A second Dispose finds timer null and
        /// returns.
        /// </summary>
        public void Dispose()
        {
            lock (refreshLock)
            {
                disposed = true;
            }

            Timer toDispose = timer;
            timer = null;
            if (toDispose == null)
            {
                return;
            }

            try
            {
                using (ManualResetEvent gone = new ManualResetEvent(false))
                {
                    if (toDispose.Dispose(gone))
                    {
                        gone.WaitOne(TimeSpan.FromSeconds(5));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn("Talnomex: error stopping the config refresh timer. " + e.Message);
            }
        }
    }
}
