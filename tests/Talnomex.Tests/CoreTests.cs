/*
 * Checks the core's start and fallbacks. A missing or invalid config.json gives a "не настроен"
 * button that lists each problem. The runtime config is fetched, cached in config.cache.json and
 * served from there when the backend can't be reached. A manual update check reports a network
 * failure, nothing new, or a staged download. The lower tests call TalnomexLocalConfig,
 * TalnomexRuntimeConfig and TalnomexBackendClient directly to check validation, clamping, and the
 * split of outcomes into success, refusal and transport error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Services;
using Talnomex.IikoFront.Web;
using Xunit;

namespace Talnomex.Tests
{
    // The core's (Talnomex.IikoFront.Core) start, runtime config and updates view, and the rules they rest on.
    public sealed class CoreTests
    {
        [Fact]
        public void AMissingOrWrongConfigJson_GivesTheNotConfiguredButtonNamingTheProblems()
        {
            using (var till = new Till("0.5.0"))
            {
                // The copied plug-in folder holds a config.json, and deleting it leaves the core
                // nothing to read.
                File.Delete(Path.Combine(till.Folder, "config.json"));
                till.StartCore();
                till.Press("Talnomex (не настроен)");
                Assert.Contains("ERROR POPUP [Talnomex 0.5.0] Плагин не настроен на этом терминале.", till.Log);
                Assert.Contains("Файл config.json не найден", till.Log);
            }

            using (var till = new Till("0.5.0"))
            {
                // The http address and the REPLACE_ME secret are each reported on their own line.
                till.WriteConfig("{\"baseUrl\":\"http://localhost/\",\"cafeId\":\"demo\",\"sharedSecret\":\"REPLACE_ME\"}");
                till.StartCore();
                till.Press("Talnomex (не настроен)");
                Assert.Contains("- baseUrl должен быть абсолютным https-адресом.", till.Log);
                Assert.Contains("- sharedSecret не заполнен.", till.Log);
            }

            // Core.dll straight in logic/, started with no plug-in folder: config.json is found beside logic/.
            using (var till = new Till())
            {
                // Only the files of the 0.5.0 build are copied, flat into logic/, with no version
                // folder.
                foreach (string file in Directory.GetFiles(Path.Combine(Till.BuiltPlugin, "logic", "0.5.0")))
                    File.Copy(file, Path.Combine(till.Folder, "logic", Path.GetFileName(file)));
                Assembly core = Assembly.LoadFile(Path.Combine(till.Folder, "logic", "Talnomex.IikoFront.Core.dll"));
                // The cast keeps null as the one argument for the string constructor. An uncast
                // null would be taken as the whole argument array, and Activator would look for a
                // parameterless constructor.
                using ((IDisposable)Activator.CreateInstance(core.GetType("Talnomex.IikoFront.TalnomexCore", true), (string)null))
                    Assert.Equal(new[] { "Talnomex" }, till.Captions);
            }
        }

        [Fact]
        public void RuntimeConfigIsFetchedAndCached_NotModifiedWhenUnchanged_AndReadFromTheCacheOffline()
        {
            using (var till = new Till("0.5.0"))
            {
                // The core is disposed once its first fetch is logged, and the cache file stays
                // written.
                using (till.StartCore())
                    till.WaitForLog("Talnomex: config applied. version=1 enabled=True loyalty=stamps");
                Assert.Contains("\"version\":\"1\"", File.ReadAllText(Path.Combine(till.Folder, "config.cache.json")));

                TalnomexLocalConfig local = TalnomexLocalConfig.Load();
                using (var client = new TalnomexBackendClient(local))
                using (var provider = new TalnomexConfigProvider(local, client))
                {
                    provider.Start();
                    // Refresh succeeds against the backend, not the cache. A single "config
                    // applied" in the whole log shows that neither Start nor Refresh applied the
                    // config a second time.
                    Assert.True(provider.Refresh());
                    Assert.False(provider.IsServingFromCache);
                    Assert.Single(Regex.Matches(till.Log, "config applied"));
                }

                // Pointing config.json at port 1 makes each fetch fail at transport.
                till.UseCafe("demo", "demo-secret-7f3a", "https://localhost:1/");
                till.StartCore();
                // keeping=1 names the cached version the core falls back to.
                till.WaitForLog("Talnomex: config refresh failed (transport). keeping=1");
                // With the cache, the guest flow still gets as far as asking for the guest.
                till.Press("Talnomex", "1");
                Assert.Contains("loaded cached config", till.Log);
                Assert.Contains("INPUT [Talnomex 0.5.0] Код гостя, телефон или QR-код (scanner on)", till.Log);
            }
        }

        [Fact]
        public void UpdatesViewShowsTheVersionsAndTheOutcomeOfAManualCheck()
        {
            using (var till = new Till("0.5.0"))
            {
                till.StartCore();
                // With ikd-version.json gone, the check reports it could not reach the update
                // server.
                Till.Unpublish();
                till.Press("Talnomex", "2", "y");
                Assert.Contains("Текущая версия: 0.5.0 (сборка 0.5.0.0)", till.Log);
                Assert.Contains("Не удалось связаться с сервером обновлений Talnomex.", till.Log);

                // Publishing the running version leaves nothing newer to fetch.
                Till.Publish("0.5.0");
                till.Press("Talnomex", "2", "y");
                Assert.Contains("Установлена последняя версия — обновлять нечего.", till.Log);

                // A newer version is downloaded into logic/0.5.1, to be loaded on the next start.
                Till.Publish("0.5.1");
                till.Press("Talnomex", "2", "y");
                Assert.Contains("Обновление 0.5.1 загружено, применится после перезапуска iikoFront.", till.Log);
                Assert.True(File.Exists(Path.Combine(till.LogicPath("0.5.1"), "Talnomex.IikoFront.Core.dll")));

                // With no answer given the menu is only shown, and its title now names the staged
                // version.
                till.Press("Talnomex");
                Assert.Contains("CHOOSE [Talnomex 0.5.0 · обновление 0.5.1 готово]", till.Log);
            }
        }

        [Fact]
        public void LocalConfig_RefusesUnreadableJsonAndAnEmptyCafe_AndDefaultsTheBootstrapTimeout()
        {
            using (var till = new Till())
            {
                // Load reads from the static PluginDirectory, so that is pointed at this till's
                // folder first.
                TalnomexLocalConfig.PluginDirectory = till.Folder;
                till.WriteConfig("not json");
                Assert.Contains("Не удалось прочитать config.json", Assert.Throws<TalnomexConfigException>(() => TalnomexLocalConfig.Load()).Message);
                // A cafeId of a single space is reported as not filled, so blank counts as empty.
                till.UseCafe(" ", "secret");
                Assert.Contains("- cafeId не заполнен.", Assert.Throws<TalnomexConfigException>(() => TalnomexLocalConfig.Load()).Message);
                // UseCafe writes no bootstrapTimeoutSeconds, so Load falls back to the default.
                till.UseCafe("demo", "secret");
                Assert.Equal(TalnomexLocalConfig.DefaultBootstrapTimeoutSeconds, TalnomexLocalConfig.Load().BootstrapTimeoutSeconds);
            }
        }

        [Fact]
        public void RuntimeConfig_NeedsTheDiscountTypeOfItsLoyaltyType_AndClampsTimings()
        {
            string problem;
            const string discountType = "d15c0000-0000-4000-8000-000000000001";
            // A null payload gives no config.
            Assert.Null(TalnomexRuntimeConfig.TryCreate("1", null, out problem));
            // Each loyalty type needs its own discount type id. Giving only the other one fails,
            // and the problem names the missing field.
            Assert.Null(TalnomexRuntimeConfig.TryCreate("1", new TillConfigPayload { LoyaltyType = "stamps", CashbackDiscountTypeId = discountType }, out problem));
            Assert.Contains("freeDrinkDiscountTypeId", problem);
            Assert.Null(TalnomexRuntimeConfig.TryCreate("1", new TillConfigPayload { LoyaltyType = "cashback", FreeDrinkDiscountTypeId = discountType }, out problem));
            Assert.Contains("cashbackDiscountTypeId", problem);

            // "Cashback" maps to the Cashback type whatever its case. A timeout of 1 is raised to
            // 3, and a refresh of 0 takes the default rather than a minimum.
            TalnomexRuntimeConfig config = TalnomexRuntimeConfig.TryCreate("2", new TillConfigPayload
            {
                LoyaltyType = "Cashback", CashbackDiscountTypeId = discountType, RequestTimeoutSeconds = 1, ConfigRefreshMinutes = 0,
            }, out problem);
            Assert.Equal(LoyaltyTypes.Cashback, config.LoyaltyType);
            Assert.Equal(3, config.RequestTimeoutSeconds);
            Assert.Equal(TalnomexRuntimeConfig.DefaultConfigRefreshMinutes, config.ConfigRefreshMinutes);
            // With no loyalty type the config is stamps. A timeout of 600 is cut to 60 and a
            // refresh of 2 is raised to 5, so timeouts stay within 3..60 and a refresh that is set
            // is at least 5.
            config = TalnomexRuntimeConfig.TryCreate("2", new TillConfigPayload
            {
                FreeDrinkDiscountTypeId = discountType, RequestTimeoutSeconds = 600, ConfigRefreshMinutes = 2,
            }, out problem);
            Assert.Equal(LoyaltyTypes.Stamps, config.LoyaltyType);
            Assert.Equal(60, config.RequestTimeoutSeconds);
            Assert.Equal(5, config.ConfigRefreshMinutes);
        }

        [Fact]
        public void BackendClient_TellsTransportFailuresFromRefusalsAndDuplicates()
        {
            var request = new TillConfigRequest { CafeId = "demo" };
            // A wrong secret gets the backend's 401 with its JSON body. That is a refusal, not a
            // transport error, and the server's message is what the cashier sees.
            using (var refused = new TalnomexBackendClient(Local("https://localhost/", "wrong-secret")))
            {
                ApiOutcome<TillConfigResponse> outcome = refused.FetchConfig(request);
                Assert.False(outcome.Succeeded || outcome.IsTransportError);
                Assert.Equal("bad_secret", outcome.Response.ErrorCode);
                Assert.Equal("Неверный ключ кафе (sharedSecret).", outcome.DisplayMessage);
            }

            // Port 1 has no listener. /elsewhere/ reaches the server at a path it does not map, so
            // the 404 lacks the API's JSON body; it counts as a transport error, with the status
            // kept in TechnicalDetail.
            using (var unreachable = new TalnomexBackendClient(Local("https://localhost:1/", "demo-secret-7f3a")))
            using (var notOurs = new TalnomexBackendClient(Local("https://localhost/elsewhere/", "demo-secret-7f3a")))
            {
                Assert.True(unreachable.FetchConfig(request).IsTransportError);
                ApiOutcome<TillConfigResponse> outcome = notOurs.FetchConfig(request);
                Assert.True(outcome.IsTransportError);
                Assert.Contains("HTTP 404", outcome.TechnicalDetail);
            }

            using (var client = new TalnomexBackendClient(Local("https://localhost/", "demo-secret-7f3a")))
            {
                // A fresh request id keeps this accrual apart from any sent earlier, since the
                // backend keys accruals by request id in memory.
                var accrual = new AccrualRequest { RequestId = Guid.NewGuid().ToString(), State = AccrualStates.Pending, CafeId = "demo", Code = "345678", Quantity = 1 };
                Assert.False(client.Accrue(accrual).Response.Duplicate);
                // The same request id and state sent again is answered duplicate=true, which still
                // counts as success.
                ApiOutcome<AccrualResponse> again = client.Accrue(accrual);
                Assert.True(again.Succeeded && again.Response.Duplicate);
                Assert.Equal("Это начисление сервер уже принял раньше.", again.DisplayMessage);
            }
        }

        private static TalnomexLocalConfig Local(string baseUrl, string secret)
        {
            // Every client built here is for cafe "demo"; only the address and the secret vary.
            return new TalnomexLocalConfig { BaseUrl = baseUrl, CafeId = "demo", SharedSecret = secret, BootstrapTimeoutSeconds = 5 };
        }
    }
}
