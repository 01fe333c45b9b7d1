/*
 * Entry point that the host constructs. It locates its own folder, points dependency resolution at
 * the logic folders and loads the newest logic version. If nothing loads, it registers the
 * fallback button. It then clears out old folders and starts the background updater. Any startup
 * exception is logged and swallowed, so the host keeps running in degraded mode. Dispose tears
 * everything down in a fixed order.
 */
using System;
using System.IO;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Talnomex.IikoFront.Update;

namespace Talnomex.IikoFront
{
    [PluginLicenseModuleId(19011701)]
    public sealed class TalnomexPlugin : IFrontPlugin, IDisposable
    {
        private IDisposable core;
        private IDisposable fallbackButton;
        private LogicLoader loader;
        private LogicUpdater updater;

        public TalnomexPlugin()
        {
            try
            {
                // CodeBase is a file URI; LocalPath turns it into a normal path, and its directory
                // is the plugin folder.
                var pluginDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                PluginContext.Log.Info(
                    $"Talnomex.Loader: v{Assembly.GetExecutingAssembly().GetName().Version} " +
                    $"starting from {pluginDirectory}.");

                loader = new LogicLoader(pluginDirectory);
                // Hooked before loading, so the logic's dependencies already resolve from its own
                // version folder while the load runs.
                loader.HookAssemblyResolve();
                core = loader.LoadNewestLogic();
                if (core == null)
                {
                    // No logic version at all: the till still gets a button, and the updater
                    // will try to fetch a version.
                    PluginContext.Log.Error(
                        "Talnomex.Loader: no usable logic version under " + loader.LogicRootPath +
                        ". Running degraded; the updater will try to fetch one.");
                    fallbackButton = new TalnomexLoaderFallbackButton();
                }

                // The updater is built even when core is null, so a till in fallback mode can
                // still download a version.
                updater = new LogicUpdater(loader);
                // Must follow LoadNewestLogic, because cleanup keeps or deletes folders relative
                // to the loaded version.
                updater.CleanupAfterStartup();
                updater.Start();
            }
            catch (Exception ex)
            {
                // The plugin DLL must never crash iikoFront: swallow, log, and register the
                // fallback button if nothing else exists yet.
                try
                {
                    PluginContext.Log.Error("Talnomex.Loader: unexpected error during startup.", ex);
                    // The button may already exist if the failure came after it was registered. A
                    // non-null core means logic is running and needs no button.
                    if (core == null && fallbackButton == null)
                        fallbackButton = new TalnomexLoaderFallbackButton();
                }
                catch
                {
                    // Logging itself failed — nothing more to do.
                }
            }
        }

        public void Dispose()
        {
            // Core is disposed before the resolve handler is unhooked, so its teardown can still
            // load dependencies from its version folder.
            DisposeQuietly(core, "core");
            DisposeQuietly(fallbackButton, "fallback button");
            DisposeQuietly(updater, "updater");
            try { loader?.UnhookAssemblyResolve(); } catch { }
            PluginContext.Log.Info("Talnomex.Loader: stopped.");
        }

        private static void DisposeQuietly(IDisposable disposable, string what)
        {
            if (disposable == null) return;
            // A RemotingException is dropped without logging; any other exception is logged, and
            // the remaining disposals still run.
            try { disposable.Dispose(); }
            catch (System.Runtime.Remoting.RemotingException) { }
            catch (Exception ex) { PluginContext.Log.Error($"Talnomex.Loader: error disposing the {what}.", ex); }
        }
    }
}
