/*
 * Data contracts for fetching the till's settings and caching them locally, read and written under
 * the camelCase names given in each DataMember. The request names the version the till already
 * holds. The response can answer notModified or bring a version with its config block. The cache
 * file stores that same block with its version and the time it was saved.
 */
using System.Runtime.Serialization;
using Talnomex.IikoFront.Services;

namespace Talnomex.IikoFront.Models
{
    /// <summary>Настройки кассы, как их присылает сервер Talnomex (блок config).</summary>
    [DataContract]
    internal sealed class TillConfigPayload
    {
        /// <summary>
        /// An absent pluginEnabled reads as false, and absent numbers as 0, because
        /// DataContractJsonSerializer runs no constructor or initializer.
        /// </summary>
        [DataMember(Name = "pluginEnabled")]
        public bool PluginEnabled { get; set; }

        [DataMember(Name = "freeDrinkDiscountTypeId")]
        public string FreeDrinkDiscountTypeId { get; set; }

        [DataMember(Name = "cashbackDiscountTypeId")]
        public string CashbackDiscountTypeId { get; set; }

        [DataMember(Name = "requestTimeoutSeconds")]
        public int RequestTimeoutSeconds { get; set; }

        [DataMember(Name = "configRefreshMinutes")]
        public int ConfigRefreshMinutes { get; set; }

        [DataMember(Name = "enableBarcodeInput")]
        public bool EnableBarcodeInput { get; set; }

        [DataMember(Name = "cafeName")]
        public string CafeName { get; set; }

        [DataMember(Name = "loyaltyType")]
        public string LoyaltyType { get; set; }

        [DataMember(Name = "stampGoal")]
        public int StampGoal { get; set; }

        [DataMember(Name = "rewardLabel")]
        public string RewardLabel { get; set; }

        /// <summary>
        /// This is a double, unlike the decimal sums used in the guest and accrual contracts.
        /// </summary>
        [DataMember(Name = "cashbackPercent")]
        public double CashbackPercent { get; set; }
    }

    [DataContract]
    internal sealed class TillConfigRequest
    {
        [DataMember(Name = "cafeId")]
        public string CafeId { get; set; }

        /// <summary>Версия конфигурации, которая уже есть у кассы; сервер ответит notModified, если она актуальна.</summary>
        [DataMember(Name = "knownVersion")]
        public string KnownVersion { get; set; }

        [DataMember(Name = "terminalId")]
        public string TerminalId { get; set; }

        [DataMember(Name = "pluginVersion")]
        public string PluginVersion { get; set; }
    }

    [DataContract]
    internal sealed class TillConfigResponse : ApiResponse
    {
        [DataMember(Name = "notModified")]
        public bool NotModified { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "config")]
        public TillConfigPayload Config { get; set; }
    }

    /// <summary>Содержимое config.cache.json.</summary>
    [DataContract]
    internal sealed class TillConfigCache
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Kept as text, so the serializer neither parses nor validates its format.
        /// </summary>
        [DataMember(Name = "cachedAtUtc")]
        public string CachedAtUtc { get; set; }

        [DataMember(Name = "config")]
        public TillConfigPayload Config { get; set; }
    }
}
