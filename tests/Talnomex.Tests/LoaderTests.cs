/*
 * Starts the loader plug-in from a Till's folder. It checks which logic version loads, the
 * fallback button when none does, the licence refusal of a plain host start, LogicUpdater's
 * staging of published versions, and the teardown on dispose. LogicLoader, LogicUpdater and the
 * update status types come from the loader assembly through the loader alias.
 */
extern alias loader;
using System.IO;
using System.Linq;
using loader::Talnomex.IikoFront.Update;
using Xunit;

namespace Talnomex.Tests
{
    // The loader plug-in's (Talnomex.IikoFront.Loader) start, fallback button, updates and stop, and the branches they rest on.
    public sealed class LoaderTests
    {
        [Fact]
        public void StartLoadsTheNewestLogicThatLoads_FallingBackPastABrokenOne()
        {
            using (var till = new Till("0.5.0"))
            {
                Directory.CreateDirectory(till.LogicPath("0.6.0"));
                // A text file named as the core dll makes the newest version fail to load, so the
                // loader has to go on to 0.5.0.
                File.WriteAllText(Path.Combine(till.LogicPath("0.6.0"), "Talnomex.IikoFront.Core.dll"), "not an assembly");

                till.StartPlugin();

                Assert.Contains("logic v0.6.0 failed to load", till.Log);
                Assert.Contains("logic v0.5.0 loaded", till.Log);
                Assert.Contains("Talnomex: core ready. cafeId=demo", till.Log);
                Assert.Equal(new[] { "Talnomex" }, till.Captions);
            }
        }

        [Fact]
        public void NoUsableLogic_GivesTheUnavailableButtonThatExplains()
        {
            using (var till = new Till())
            {
                // No version folder exists under logic/, so only the fallback button is added.
                till.StartPlugin();

                Assert.Equal(new[] { "Talnomex (недоступен)" }, till.Captions);
                till.Press("Talnomex (недоступен)");
                Assert.Contains("ERROR POPUP [Talnomex · загрузчик 1.0.0] Рабочая версия плагина Talnomex не загрузилась", till.Log);
            }
        }

        [Fact]
        public void PlainStart_IsRefusedByTheLicenceCheck()
        {
            using (var till = new Till("0.5.0"))
            {
                // LoadPlugins goes through the host's licence check, which StartPlugin passes
                // over, and here the check refuses before any button appears.
                till.Host.LoadPlugins(till.Folder);

                Assert.Contains("licence module 19011701 is not licensed", till.Log);
                Assert.Empty(till.Captions);
            }
        }

        [Fact]
        public void UpdaterStagesAPublishedNewerVersion_OnlyWithItsHashAndCoreDll()
        {
            using (var till = new Till("0.5.0"))
            {
                var logic = new LogicLoader(till.Folder);
                // The newest logic has to load before the updater can be built on this loader.
                Assert.NotNull(logic.LoadNewestLogic());
                using (var updater = new LogicUpdater(logic))
                {
                    // The given sha256 does not match the zip, so the check reports a mismatch.
                    Till.Publish("0.5.1", sha256: new string('0', 64));
                    Assert.Equal(UpdateCheckStatus.HashMismatch, updater.CheckNow().Status);
                    // A zip with no Core.dll counts as a failed download and leaves no logic/0.5.1
                    // behind.
                    Till.Publish("0.5.1", withCore: false);
                    Assert.Equal(UpdateCheckStatus.DownloadFailed, updater.CheckNow().Status);
                    Assert.False(Directory.Exists(till.LogicPath("0.5.1")));

                    Till.Publish("0.5.1");
                    UpdateCheckResult result = updater.CheckNow();

                    Assert.Equal(UpdateCheckStatus.Downloaded, result.Status);
                    Assert.True(File.Exists(Path.Combine(till.LogicPath("0.5.1"), "Talnomex.IikoFront.Core.dll")));
                    // A version already staged is not fetched again. Once ikd-version.json is
                    // gone, the check reports a network error.
                    Assert.Equal(UpdateCheckStatus.AlreadyStaged, updater.CheckNow().Status);
                    Till.Unpublish();
                    Assert.Equal(UpdateCheckStatus.NetworkError, updater.CheckNow().Status);
                }
            }
        }

        [Fact]
        public void RestartOnAStagedVersion_KeepsOneOlderVersionAndClearsStaging()
        {
            using (var till = new Till("0.4.0", "0.4.5", "0.5.0", "0.5.1"))
            {
                // Every version holds the same 0.5.0 build, so the loader's choice rests only on
                // the folder names.
                Directory.CreateDirectory(Path.Combine(till.Folder, "logic", "staging", "0.5.1-leftover"));

                till.StartPlugin();

                Assert.Contains("logic v0.5.1 loaded", till.Log);
                // After start only the loaded 0.5.1 and the next older 0.5.0 remain; both 0.4
                // versions and the staging folder are gone.
                Assert.Equal(new[] { "0.5.0", "0.5.1" }, Directory.GetDirectories(Path.Combine(till.Folder, "logic")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void DisposeTearsDownTheCoreTheFallbackButtonAndTheUpdater()
        {
            using (var till = new Till("0.5.0"))
            {
                // Dispose right after start has to remove every button and stop the core, the
                // updater and the loader, all without logging an error.
                till.StartPlugin().Dispose();

                Assert.Empty(till.Captions);
                Assert.Contains("Talnomex: core stopped.", till.Log);
                Assert.Contains("Talnomex.Loader: stopped.", till.Log);
                Assert.DoesNotContain("ERROR", till.Log);
            }

            using (var degraded = new Till())
            {
                // With no logic loaded, only the fallback button and the loader itself are torn
                // down.
                degraded.StartPlugin().Dispose();

                Assert.Empty(degraded.Captions);
                Assert.Contains("Talnomex.Loader: stopped.", degraded.Log);
            }
        }
    }
}
