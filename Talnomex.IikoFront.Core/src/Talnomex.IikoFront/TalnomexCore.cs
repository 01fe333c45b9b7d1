using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Services;
using Talnomex.IikoFront.Update;
using Resto.Front.Api;

namespace Talnomex.IikoFront
{
    // Root object of the plugin. Everything the plugin adds to iikoFront hangs off this
    // class, so that shutdown is a single, orderly Dispose().
    public sealed class TalnomexCore : IDisposable
    {
        /// <summary>
        /// A stack, so Dispose releases everything in the reverse of the order it was pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public TalnomexCore(string pluginDirectory)
        {
            // This is logged before anything can fail, so the log always shows which version tried
            // to start.
            PluginContext.Log.Info("Talnomex: core v" + TalnomexVersion.Value + " initializing "
                + string.Format("(assembly {0}, root={1}).", typeof(TalnomexCore).Assembly.GetName().Version, pluginDirectory));

            if (!string.IsNullOrWhiteSpace(pluginDirectory))
            {
                // Every file the plugin writes or an update swaps lives beneath this folder.
                TalnomexLocalConfig.PluginDirectory = pluginDirectory;
            }

            try
            {
                TalnomexLocalConfig localConfig;
                try
                {
                    localConfig = TalnomexLocalConfig.Load();
                }
                catch (TalnomexConfigException configError)
                {
                    // A botched config.json must NOT crash the whole iikoFront: degrade to a
                    // disabled button that explains the problem instead of failing the DLL.
                    PluginContext.Log.Error("Talnomex: configuration error, running in degraded mode.", configError);
                    // The constructor still succeeds, and only this button is registered. Dispose
                    // then removes just that button.
                    subscriptions.Push(new TalnomexMisconfiguredButton(configError.Message));
                    return;
                }

                var backend = new TalnomexBackendClient(localConfig);
                // Each part is pushed right after it is created, so the catch below can release it
                // if a later step throws.
                subscriptions.Push(backend);

                var configProvider = new TalnomexConfigProvider(localConfig, backend);
                configProvider.Start();
                subscriptions.Push(configProvider);

                TalnomexUpdatePanel updatePanel = null;
                try
                {
                    if (string.IsNullOrWhiteSpace(pluginDirectory))
                        PluginContext.Log.Warn("Talnomex: no plugin directory was supplied — the updates view is unavailable.");
                    else
                    {
                        updatePanel = new TalnomexUpdatePanel(pluginDirectory);
                        subscriptions.Push(updatePanel);
                    }
                }
                catch (Exception updateUiError)
                {
                    // The updates view is a courtesy, never a reason to lose the cashier's button.
                    PluginContext.Log.Error("Talnomex: could not initialise the updates view; continuing without it.", updateUiError);
                    updatePanel = null;
                }

                var accrualTracker = new AccrualTracker(localConfig, backend);
                subscriptions.Push(accrualTracker);

                // Pushed last, so it is disposed first. updatePanel may be null here when the
                // updates view is unavailable.
                subscriptions.Push(new TalnomexOrderScreenButton(
                    localConfig, configProvider, backend, accrualTracker, updatePanel));

                PluginContext.Log.Info("Talnomex: core ready. cafeId=" + localConfig.CafeId + " baseUrl=" + localConfig.BaseUrl);
            }
            catch (Exception)
            {
                // Everything acquired so far is released before rethrowing, so a failed start
                // leaves no buttons or timers behind.
                Dispose();
                throw;
            }
        }

        // Disposes in reverse acquisition order so the most recent subscriptions
        // (the order-screen button) are torn down before what they depend on.
        public void Dispose()
        {
            // A failing Dispose is logged and the loop goes on, so one error never keeps the
            // remaining parts alive.
            while (subscriptions.Count > 0)
            {
                IDisposable subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (RemotingException)
                {
                    // iikoFront may already have reclaimed an internal handle; the dispose did not fail.
                }
                catch (Exception shutdownError)
                {
                    PluginContext.Log.Error("Talnomex: error while disposing a subscription.", shutdownError);
                }
            }

            PluginContext.Log.Info("Talnomex: core stopped.");
        }
    }

    // A permanent but disabled button shown when the local configuration is missing or
    // unreadable, so a technician sees "Talnomex: not configured" instead of no button at all.
    internal sealed class TalnomexMisconfiguredButton : IDisposable
    {
        private readonly IDisposable buttonRegistration;

        public TalnomexMisconfiguredButton(string problem)
        {
            // The registration is kept so that Dispose can remove the button again.
            buttonRegistration = PluginContext.Operations.AddButtonToOrderEditScreen(
                "Talnomex (не настроен)",
                x =>
                {
                    // The popup shows the exact configuration error text from Load.
                    x.Item3.ShowErrorPopup(
                        TalnomexVersionInfo.DialogTitle,
                        "Плагин не настроен на этом терминале." + Environment.NewLine + Environment.NewLine + problem
                        + Environment.NewLine + Environment.NewLine + "Обратитесь к управляющему: нужно поправить config.json рядом с плагином.");
                });
        }

        public void Dispose()
        {
            buttonRegistration?.Dispose();
        }
    }
}
