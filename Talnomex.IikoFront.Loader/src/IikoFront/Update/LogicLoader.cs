using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Resto.Front.Api;

namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// A logic install directory sitting under the loader's <c>logic\</c> folder, named by its
    /// dotted version.
    /// </summary>
    internal sealed class LogicFolder
    {
        public LogicFolder(Version version, string path)
        {
            Version = version;
            Path = path;
        }

        public Version Version { get; }
        public string Path { get; }
    }

    /// <summary>
    /// Finds and loads the Talnomex logic version living under
    /// <c>{plugin folder}\logic\{X.Y.Z}\</c> — the newest first, falling back down the list if a
    /// version fails to load (a corrupt folder must never leave the till without a logic version).
    /// </summary>
    /// <remarks>
    /// The logic is loaded with a plain <see cref="Assembly.LoadFrom(string)"/>; Resto.Front.Api
    /// assemblies are never resolved from a logic folder, since iikoFront already loaded its own.
    /// </remarks>
    internal sealed class LogicLoader
    {
        public const string LogicFolderName = "logic";
        public const string CoreAssemblyFileName = "Talnomex.IikoFront.Core.dll";
        public const string CoreEntryTypeName = "Talnomex.IikoFront.TalnomexCore";

        private readonly string pluginDirectory;
        private ResolveEventHandler resolveHandler;
        /// <summary>
        /// Volatile because AssemblyResolve can fire on any thread. It holds the folder of the
        /// version currently being loaded or already loaded.
        /// </summary>
        private volatile string resolveDirectory;

        public LogicLoader(string pluginDirectory)
        {
            if (string.IsNullOrWhiteSpace(pluginDirectory)) throw new ArgumentNullException("pluginDirectory");
            this.pluginDirectory = pluginDirectory;
        }

        public string PluginDirectory => pluginDirectory;

        public string LogicRootPath => Path.Combine(pluginDirectory, LogicFolderName);

        /// <summary>The dotted version of the logic build that ended up loaded (null until a load succeeds).</summary>
        public Version LoadedVersion { get; private set; }

        /// <summary>
        /// Subscribes to AppDomain.AssemblyResolve so the loaded logic version's own dependency
        /// DLLs resolve from ITS OWN folder (the LogicUpdater stages each new version as a complete
        /// directory). Without this, a dependency referenced only by newest-version code would be
        /// resolved against the main plugin folder — which holds no copy — and break the load.
        /// </summary>
        public void HookAssemblyResolve()
        {
            // Repeated calls never subscribe the handler twice.
            if (resolveHandler != null) return;
            resolveHandler = OnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += resolveHandler;
        }

        public void UnhookAssemblyResolve()
        {
            if (resolveHandler == null) return;
            AppDomain.CurrentDomain.AssemblyResolve -= resolveHandler;
            resolveHandler = null;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Read once into a local so one resolve uses a single folder even if a load
                // switches versions meanwhile.
                var folder = resolveDirectory;
                if (string.IsNullOrEmpty(folder)) return null;
                // Only the simple name is used. Version, culture and key are ignored, so any
                // "{name}.dll" in the folder is returned.
                var name = new AssemblyName(args.Name).Name;
                // The logic shares iikoFront's Resto.Front.Api at runtime (see the class remarks) —
                // never resolve that from a logic folder: iikoFront already loaded its own.
                if (string.IsNullOrEmpty(name) || name.StartsWith("Resto.Front.Api", StringComparison.OrdinalIgnoreCase)) return null;
                var candidate = Path.Combine(folder, name + ".dll");
                // Null means "not found here" and leaves the runtime to its normal resolution
                // failure.
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch
            {
                // Exceptions are turned into "not found" rather than thrown out of the resolve
                // event.
                return null;
            }
        }

        /// <summary>
        /// All well-formed version folders under <see cref="LogicRootPath"/> (one that holds the
        /// core DLL), newest first. Malformed folder names are ignored.
        /// </summary>
        public IReadOnlyList<LogicFolder> ListVersionFolders()
        {
            var result = new List<LogicFolder>();
            try
            {
                var root = LogicRootPath;
                if (!Directory.Exists(root)) return result;

                foreach (var dir in Directory.GetDirectories(root))
                {
                    Version version;
                    // Version.TryParse needs 2 to 4 numeric parts, so "1" or "1.2-beta" are
                    // skipped. Folders without the core DLL are skipped too.
                    if (Version.TryParse(Path.GetFileName(dir), out version)
                        && File.Exists(Path.Combine(dir, CoreAssemblyFileName)))
                        result.Add(new LogicFolder(version, dir));
                }
                // Numeric descending order: 2.10.0 sorts before 2.9.5, unlike a string sort.
                result.Sort((a, b) => b.Version.CompareTo(a.Version));
            }
            catch (Exception ex)
            {
                // Never throws. The caller gets whatever was collected before the failure,
                // possibly empty.
                PluginContext.Log.Error("Talnomex.Loader: could not enumerate logic folders.", ex);
            }
            return result;
        }

        /// <summary>
        /// Loads the newest healthy logic version and constructs its entry type
        /// (<see cref="CoreEntryTypeName"/>). Falls back to older versions when a folder fails to
        /// load. Returns null when nothing could be loaded (empty logic folder or every version
        /// failed) — the loader then runs in its fallback-button mode and self-heals once the
        /// updater delivers a version.
        /// </summary>
        public IDisposable LoadNewestLogic()
        {
            foreach (var logic in ListVersionFolders())
            {
                try
                {
                    // Set before LoadFrom so this version's dependencies resolve from its own
                    // folder. The next iteration repoints it if this one fails.
                    resolveDirectory = logic.Path;   // dependency resolution now points at THIS version
                    var assembly = Assembly.LoadFrom(Path.Combine(logic.Path, CoreAssemblyFileName));
                    // throwOnError makes a missing entry type land in the catch and fall back,
                    // instead of returning null.
                    var entryType = assembly.GetType(CoreEntryTypeName, true);
                    // The entry type needs a public constructor taking the plugin directory string
                    // and must implement IDisposable. Otherwise this throws and the next older
                    // version is tried.
                    var instance = (IDisposable)Activator.CreateInstance(entryType, pluginDirectory);
                    // Set only after construction succeeds, so a failed version never shows as
                    // loaded.
                    LoadedVersion = logic.Version;
                    PluginContext.Log.Info(
                        $"Talnomex.Loader: logic v{logic.Version} loaded from {logic.Path} " +
                        $"(assembly {assembly.GetName().Version}).");
                    return instance;
                }
                catch (Exception ex)
                {
                    // Logged so the host log says which version broke and why.
                    PluginContext.Log.Error(
                        $"Talnomex.Loader: logic v{logic.Version} failed to load — " +
                        "falling back to the previous version.", ex);
                }
            }
            // Reached when no folder qualified or every version failed.
            return null;
        }
    }
}
