using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Resto.Front.Api;

namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// One versioned folder under <c>logic/</c>: its version and directory.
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
    /// Locates and loads the newest version of the logic assembly kept under
    /// <c>logic/&lt;version&gt;/</c> in the plugin directory. An assembly-resolve hook lets
    /// assemblies referenced by the logic bind from the folder being loaded, while the
    /// <c>Resto.Front.Api</c> assemblies are left to the default loader. The loaded
    /// assembly is not cached here.
    /// </summary>
    internal sealed class LogicLoader
    {
        public const string LogicFolderName = "logic";

        public const string CoreAssemblyFileName = "Talnomex.IikoFront.Core.dll";

        public const string CoreEntryTypeName = "Talnomex.IikoFront.TalnomexCore";

        private readonly string pluginDirectory;

        private ResolveEventHandler resolveHandler;

        /// <summary>
        /// Written by LoadNewestLogic and read by the resolve hook, which can run on any thread
        /// that triggers a load. Volatile lets the hook see the folder most recently set.
        /// </summary>
        private volatile string resolveDirectory;

        public LogicLoader(string pluginDirectory)
        {
            if (string.IsNullOrWhiteSpace(pluginDirectory))
            {
                throw new ArgumentNullException("pluginDirectory");
            }

            this.pluginDirectory = pluginDirectory;
        }

        /// <summary>The plugin directory this loader resolves <c>logic/</c> under.</summary>
        public string PluginDirectory
        {
            get { return pluginDirectory; }
        }

        /// <summary>The <c>logic</c> root folder that holds the versioned subfolders.</summary>
        public string LogicRootPath
        {
            get { return Path.Combine(pluginDirectory, LogicFolderName); }
        }

        /// <summary>The version actually loaded by the last successful
        /// <see cref="LoadNewestLogic"/>, or <c>null</c> if none was loaded.</summary>
        public Version LoadedVersion { get; private set; }

        /// <summary>
        /// Registers the assembly-resolve hook that resolves referenced assemblies against
        /// the folder set by <see cref="LoadNewestLogic"/>. Idempotent.
        /// </summary>
        public void HookAssemblyResolve()
        {
            if (resolveHandler != null)
            {
                return;
            }

            resolveHandler = OnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += resolveHandler;
        }

        /// <summary>Removes the hook added by <see cref="HookAssemblyResolve"/>. Idempotent.</summary>
        public void UnhookAssemblyResolve()
        {
            if (resolveHandler == null)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve -= resolveHandler;
            resolveHandler = null;
        }

        /// <summary>
        /// This hook returns null for anything it cannot serve, so other handlers and the default
        /// probing still get a chance. Any exception is swallowed because a throw here would
        /// surface as a failed load of the requesting assembly.
        /// </summary>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var directory = resolveDirectory;
                if (string.IsNullOrEmpty(directory))
                {
                    return null;
                }

                var simpleName = new AssemblyName(args.Name).Name;
                // The Resto.Front.Api assemblies must bind to the host's own copies. A second copy
                // loaded from the logic folder would carry types the host does not treat as its
                // own.
                if (string.IsNullOrEmpty(simpleName)
                    || simpleName.StartsWith("Resto.Front.Api", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Only "<simple name>.dll" in the current folder is tried. The version, culture
                // and key in args.Name are not checked.
                var candidate = Path.Combine(directory, simpleName + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Enumerates the version folders under <c>logic/</c> that are named by a
        /// <see cref="Version"/> and hold the core assembly, newest first. Best-effort:
        /// returns an empty list if the root is absent or cannot be read.
        /// </summary>
        public IReadOnlyList<LogicFolder> ListVersionFolders()
        {
            var folders = new List<LogicFolder>();
            try
            {
                var root = LogicRootPath;
                if (!Directory.Exists(root))
                {
                    return folders;
                }

                foreach (var directory in Directory.GetDirectories(root))
                {
                    Version version;
                    // Folders whose name is not a Version, or that lack the core assembly, are
                    // skipped silently. For example, "3" and "tmp" both fail to parse, while
                    // "2.10.0" is accepted.
                    if (Version.TryParse(Path.GetFileName(directory), out version)
                        && File.Exists(Path.Combine(directory, CoreAssemblyFileName)))
                    {
                        folders.Add(new LogicFolder(version, directory));
                    }
                }

                // Newest first, with components compared numerically: "2.10.0" sorts ahead of
                // "2.9.1".
                folders.Sort((a, b) => b.Version.CompareTo(a.Version));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex.Loader: could not enumerate logic folders.", ex);
            }

            return folders;
        }

        /// <summary>
        /// Tries the version folders newest first and returns the first
        /// <c>Talnomex.IikoFront.TalnomexCore</c> instance (disposable) that can be created,
        /// or <c>null</c> when none loads. A folder that fails is logged and the next one is
        /// tried. Each folder is set as the resolve directory before its assembly is loaded.
        /// </summary>
        public IDisposable LoadNewestLogic()
        {
            foreach (var folder in ListVersionFolders())
            {
                try
                {
                    // Set before LoadFrom so dependencies requested while the type loads or is
                    // constructed bind from this folder. If every folder fails, it stays pointing
                    // at the last one tried.
                    resolveDirectory = folder.Path;
                    var assembly = Assembly.LoadFrom(Path.Combine(folder.Path, CoreAssemblyFileName));
                    // A missing type (throwOnError) or an entry type that is not IDisposable
                    // throws here, which moves on to the next folder. The constructor takes the
                    // plugin directory as its only argument.
                    var entry = (IDisposable)Activator.CreateInstance(
                        assembly.GetType(CoreEntryTypeName, true),
                        pluginDirectory);
                    // Set only after an instance exists, so a folder that failed never becomes
                    // LoadedVersion.
                    LoadedVersion = folder.Version;

                    PluginContext.Log.Info(
                        string.Format(CultureInfo.InvariantCulture,
                            "Talnomex.Loader: logic v{0} loaded from {1} ",
                            folder.Version,
                            folder.Path)
                        + string.Format(CultureInfo.InvariantCulture,
                            "(assembly {0}).",
                            assembly.GetName().Version));
                    return entry;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(
                        string.Format(CultureInfo.InvariantCulture,
                            "Talnomex.Loader: logic v{0} failed to load — ",
                            folder.Version)
                        + "falling back to the previous version.",
                        ex);
                }
            }

            return null;
        }
    }
}
