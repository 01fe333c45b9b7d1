namespace Talnomex.IikoFront
{
    /// <summary>Версия плагина для заголовков окон и экрана обновлений.</summary>
    internal static class TalnomexVersionInfo
    {
        public static string DialogTitle
        {
            // This is evaluated on every read.
            get { return "Talnomex " + TalnomexVersion.Value; }
        }

        /// <summary>Версия плагина и сборки, например «0.5.0 (сборка 0.5.0.0)».</summary>
        public static string VersionsLine
        {
            // TalnomexVersion.Value and the assembly version come from different sources, so both
            // are shown.
            get { return TalnomexVersion.Value + " (сборка " + typeof(TalnomexVersionInfo).Assembly.GetName().Version + ")"; }
        }
    }
}
