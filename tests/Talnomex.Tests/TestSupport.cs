/*
 * Test harness. Till copies the built plug-in folder to a temporary folder, runs the loader or the
 * core against the iikoFront host, captures everything written to the host's output, and deletes
 * the folder on dispose. Answers feeds the host's popups one scripted reply per read. Publish and
 * Unpublish write the zip and ikd-version.json into the folder named by TALNOMEX_UPDATES. A test
 * changes config first, then calls StartCore or StartPlugin, then presses buttons and reads Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using IikoFront;
using Xunit;

// The tests share iikoFront's static PluginContext, the stand-in server's state and its updates folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talnomex.Tests
{
    /// <summary>Answers to the host's popups, in order: a text, or a step run when that answer is read.</summary>
    internal sealed class Answers : TextReader
    {
        private readonly Queue<Func<string>> answers;

        public Answers(params object[] answers)
        {
            // Each answer becomes a step: a Func<string> is kept as it is, and anything else is
            // cast to string only when read, so a non-string answer fails at that read.
            this.answers = new Queue<Func<string>>(answers.Select(a => a as Func<string> ?? (() => (string)a)));
        }

        public override string ReadLine()
        {
            // An empty queue gives null, as a reader at its end does.
            return answers.Count > 0 ? answers.Dequeue()() : null;
        }
    }

    /// <summary>The stand-in iikoFront, its log, and a plug-in folder laid out as the build lays it out, in a temporary folder.</summary>
    internal sealed class Till : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public static readonly string BuiltPlugin = Path.Combine(Repo, "out", "Plugins", "Talnomex");
        /// <summary>
        /// This is set in the static initializer, so without TALNOMEX_UPDATES every use of Till
        /// fails with this exception wrapped in a TypeInitializationException.
        /// </summary>
        public static readonly string Updates = Environment.GetEnvironmentVariable("TALNOMEX_UPDATES")
            ?? throw new InvalidOperationException("TALNOMEX_UPDATES is not set: run the tests with ./run.sh test");

        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter output;
        private readonly List<IDisposable> started = new List<IDisposable>();

        public Till(params string[] logicVersions)
        {
            // WaitForLog shows that output can arrive after a call returns, so the host writes
            // through a synchronized writer.
            output = TextWriter.Synchronized(log);
            Host = new FrontHost(new Answers(), output);
            // A new folder for each Till keeps one test's copies apart from another's.
            Folder = Path.Combine(Path.GetTempPath(), "talnomex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "logic"));
            // GetFiles is not recursive, so only the top-level files are copied; logic versions
            // come from AddLogic.
            foreach (string file in Directory.GetFiles(BuiltPlugin)) File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            foreach (string version in logicVersions) AddLogic(version);
        }

        public FrontHost Host { get; }
        public string Folder { get; }

        public string Log
        {
            // TextWriter.Synchronized locks on the writer it returns, so locking output here keeps
            // a read from overlapping a write.
            get { lock (output) return log.ToString(); }
        }

        public string LogicPath(string version)
        {
            return Path.Combine(Folder, "logic", version);
        }

        public void AddLogic(string version)
        {
            Directory.CreateDirectory(LogicPath(version));
            // Every version gets the files of the 0.5.0 build; the version exists only as the
            // folder name.
            foreach (string file in Directory.GetFiles(Path.Combine(BuiltPlugin, "logic", "0.5.0")))
                File.Copy(file, Path.Combine(LogicPath(version), Path.GetFileName(file)));
        }

        public void WriteConfig(string json)
        {
            File.WriteAllText(Path.Combine(Folder, "config.json"), json);
        }

        public void UseCafe(string cafeId, string secret, string baseUrl = "https://localhost/")
        {
            // Values go into the JSON unescaped, so they must not hold quotes or backslashes.
            WriteConfig("{\"baseUrl\":\"" + baseUrl + "\",\"cafeId\":\"" + cafeId + "\",\"sharedSecret\":\"" + secret + "\"}");
        }

        /// <summary>Creates TalnomexPlugin from this folder's copy of the loader, as iikoFront does once the licence check has passed.</summary>
        public IDisposable StartPlugin()
        {
            var loader = Assembly.LoadFile(Path.Combine(Folder, "Talnomex.IikoFront.Loader.dll"));
            return Started((IDisposable)Activator.CreateInstance(loader.GetType("Talnomex.IikoFront.TalnomexPlugin", true)));
        }

        public IDisposable StartCore()
        {
            return Started(new Talnomex.IikoFront.TalnomexCore(Folder));
        }

        /// <summary>Presses the order screen button with this caption, answering its popups with the given answers.</summary>
        public void Press(string caption, params object[] answers)
        {
            // These answers replace any left over from the previous press.
            Host.Input = new Answers(answers);
            Host.Press(Host.Buttons.FindIndex(b => b.Caption == caption));
        }

        public string[] Captions
        {
            get { return Host.Buttons.Select(b => b.Caption).ToArray(); }
        }

        public void WaitForLog(string text)
        {
            // Polls up to 100 times, 100 ms apart (about ten seconds), then asserts, so a miss
            // fails with the log shown.
            for (int i = 0; i < 100 && !Log.Contains(text); i++) Thread.Sleep(100);
            Assert.Contains(text, Log);
        }

        private IDisposable Started(IDisposable plugin)
        {
            started.Add(plugin);
            return plugin;
        }

        public void Dispose()
        {
            // Each started plug-in is disposed in start order, including any that a test has
            // already disposed.
            foreach (IDisposable plugin in started) plugin.Dispose();
            // An IOException, such as a file still in use, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        /// <summary>Publishes a logic version on the update server: its zip and ikd-version.json, with the zip's sha256 or the one given.</summary>
        public static void Publish(string version, bool withCore = true, string sha256 = null)
        {
            string zip = Path.Combine(Updates, "talnomex-" + version + ".zip");
            // ZipFile.Open in Create mode refuses an existing file, so an earlier zip of this
            // version is deleted first.
            File.Delete(zip);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string file in Directory.GetFiles(Path.Combine(BuiltPlugin, "logic", "0.5.0")))
                    if (withCore || !file.EndsWith("Core.dll", StringComparison.Ordinal))
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(zip))
                sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // ikd-version.json names a single version, so publishing another replaces it.
            File.WriteAllText(Path.Combine(Updates, "ikd-version.json"),
                "{\"version\":\"" + version + "\",\"zipUrl\":\"https://updates.example/talnomex-" + version + ".zip\",\"sha256\":\"" + sha256 + "\"}");
        }

        public static void Unpublish()
        {
            // Only the manifest goes; the zips stay, but nothing points to them.
            File.Delete(Path.Combine(Updates, "ikd-version.json"));
        }

        private static string FindRepo()
        {
            // Walks up from the test assembly's folder to the one holding Talnomex.slnx. If no
            // folder up to the root has it, GetDirectoryName gives null and Path.Combine throws.
            string dir = Path.GetDirectoryName(new Uri(typeof(Till).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(dir, "Talnomex.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
