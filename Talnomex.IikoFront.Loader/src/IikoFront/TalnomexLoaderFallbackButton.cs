using System;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Talnomex.IikoFront
{
    internal sealed class TalnomexLoaderFallbackButton : IDisposable
    {
        private readonly IDisposable buttonRegistration;

        public TalnomexLoaderFallbackButton()
        {
            // The registration returned here is the only handle to the button, so Dispose must
            // call it to take the button off the screen.
            buttonRegistration = PluginContext.Operations.AddButtonToOrderEditScreen(
                "Talnomex (недоступен)",
                x => x.Item3.ShowErrorPopup(
                    Title(),
                    "Рабочая версия плагина Talnomex не загрузилась на этом терминале." + Environment.NewLine + Environment.NewLine +
                    "Если касса подключена к интернету, плагин скачает её сам — перезапустите iikoFront через несколько минут." + Environment.NewLine + Environment.NewLine +
                    "Если не помогло — сообщите в поддержку Talnomex: нужна переустановка плагина."),
                null);
        }

        private static string Title()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (version == null) return "Talnomex";
                var text = version.Build < 0 ? version.ToString(2) : (version.Revision > 0 ? version.ToString(4) : version.ToString(3));
                return "Talnomex · загрузчик " + text;
            }
            catch (Exception)
            {
                return "Talnomex";
            }
        }

        public void Dispose()
        {
            buttonRegistration?.Dispose();
        }
    }
}
