/*
 * Being const, the value is compiled into each caller's code.
 */
namespace Talnomex.IikoFront
{
    /// <summary>Версия плагина.</summary>
    internal static class TalnomexVersion
    {
        public const string Value = "0.5.0";
    }
}
