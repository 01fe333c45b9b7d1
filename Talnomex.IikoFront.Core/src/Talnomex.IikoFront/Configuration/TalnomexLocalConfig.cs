/*
 * Loads and checks the small local JSON file the plugin needs before it can reach the server: base
 * URL, cafe id, shared secret and a bootstrap timeout. Load resolves the plugin root through
 * PluginDirectory and deserializes using the DataMember key names. A missing, unreadable, empty or
 * invalid file throws TalnomexConfigException, so callers get one exception type with a readable
 * message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Talnomex.IikoFront.Configuration
{
    /// <summary>
    /// Локальный config.json: только то, без чего плагин вообще не может обратиться к серверу
    /// (адрес, код заведения и общий секрет). Всё остальное приходит с сервера.
    /// </summary>
    [DataContract]
    internal sealed class TalnomexLocalConfig
    {
        public const string FileName = "config.json";
        public const int DefaultBootstrapTimeoutSeconds = 8;

        private static string pluginDirectory;

        /// <summary>
        /// Корневая папка плагина. Определяется как родитель папки logic, внутри которой лежит сама сборка.
        /// </summary>
        public static string PluginDirectory
        {
            get { return pluginDirectory ?? (pluginDirectory = DefaultPluginDirectory()); }
            // Blank values are ignored, so the automatically found folder is never replaced by an
            // empty path.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    pluginDirectory = value;
                }
            }
        }

        /// <summary>
        /// CodeBase is a URI, so it is turned into a local path first. For example,
        /// root\logic\Plugin.dll gives root, root\logic\bin\Plugin.dll also gives root, and any
        /// other layout gives the assembly's own folder.
        /// </summary>
        private static string DefaultPluginDirectory()
        {
            string assemblyPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            string assemblyDirectory = Path.GetDirectoryName(assemblyPath);
            string parent = Path.GetDirectoryName(assemblyDirectory);
            if (string.Equals(Path.GetFileName(assemblyDirectory), "logic", StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            if (parent != null && string.Equals(Path.GetFileName(parent), "logic", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetDirectoryName(parent);
            }

            return assemblyDirectory;
        }

        public static TalnomexLocalConfig Load()
        {
            string path = Path.Combine(PluginDirectory, FileName);
            if (!File.Exists(path))
            {
                throw new TalnomexConfigException("Файл config.json не найден рядом с плагином (" + path + ").");
            }

            TalnomexLocalConfig config;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TalnomexLocalConfig));
                    config = (TalnomexLocalConfig)serializer.ReadObject(stream);
                }
            }
            catch (Exception e)
            {
                throw new TalnomexConfigException("Не удалось прочитать config.json: " + e.Message, e);
            }

            if (config == null)
            {
                throw new TalnomexConfigException("config.json пустой или повреждён.");
            }

            config.Validate();
            return config;
        }

        /// <summary>
        /// Collects every problem before throwing, so one exception lists all of them. A bootstrap
        /// timeout outside 1..60, including the 0 left by a missing key, is quietly reset to 8
        /// seconds and not reported.
        /// </summary>
        private void Validate()
        {
            StringBuilder problems = new StringBuilder();

            Uri url;
            // Only absolute https addresses pass; http or relative URLs are reported.
            if (string.IsNullOrWhiteSpace(BaseUrl) || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out url)
                || (url.Scheme != Uri.UriSchemeHttps))
            {
                problems.AppendLine("- baseUrl должен быть абсолютным https-адресом.");
            }

            if (string.IsNullOrWhiteSpace(CafeId))
            {
                problems.AppendLine("- cafeId не заполнен.");
            }

            // A secret equal to the fixed literal in this check is treated as not filled in.
            if (string.IsNullOrWhiteSpace(SharedSecret) || SharedSecret == "REPLACE_ME")
            {
                problems.AppendLine("- sharedSecret не заполнен.");
            }

            if (BootstrapTimeoutSeconds <= 0 || BootstrapTimeoutSeconds > 60)
            {
                BootstrapTimeoutSeconds = DefaultBootstrapTimeoutSeconds;
            }

            if (problems.Length > 0)
            {
                throw new TalnomexConfigException("Ошибки в " + FileName + ":" + Environment.NewLine + problems);
            }
        }

        [DataMember(Name = "baseUrl")]
        public string BaseUrl { get; set; }

        [DataMember(Name = "cafeId")]
        public string CafeId { get; set; }

        [DataMember(Name = "sharedSecret")]
        public string SharedSecret { get; set; }

        [DataMember(Name = "bootstrapTimeoutSeconds")]
        public int BootstrapTimeoutSeconds { get; set; }
    }

    /// <summary>
    /// Carries a message meant for display; inner keeps the original read error when there is one.
    /// </summary>
    internal sealed class TalnomexConfigException : Exception
    {
        public TalnomexConfigException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
