/*
 * A checked, read-only view of the server's per-cafe settings. TryCreate is the only way to build
 * one: it returns null with a readable problem instead of throwing, fills in defaults, clamps
 * numeric limits and keeps the raw payload so the cache can store every field.
 */
using System;
using System.Globalization;
using Talnomex.IikoFront.Models;

namespace Talnomex.IikoFront.Configuration
{
    /// <summary>Настройки кафе, получаемые с сервера.</summary>
    internal sealed class TalnomexRuntimeConfig
    {
        public const int DefaultRequestTimeoutSeconds = 8;
        public const int DefaultConfigRefreshMinutes = 15;

        private TalnomexRuntimeConfig()
        {
        }

        public string Version { get; private set; }

        public bool PluginEnabled { get; private set; }

        public Guid FreeDrinkDiscountTypeGuid { get; private set; }

        public Guid CashbackDiscountTypeGuid { get; private set; }

        public int RequestTimeoutSeconds { get; private set; }

        public int ConfigRefreshMinutes { get; private set; }

        public bool EnableBarcodeInput { get; private set; }

        public string CafeName { get; private set; }

        public string LoyaltyType { get; private set; }

        public int StampGoal { get; private set; }

        public string RewardLabel { get; private set; }

        public double CashbackPercent { get; private set; }

        /// <summary>Полученный блок настроек целиком, чтобы кэшировать без потери полей.</summary>
        public TillConfigPayload Raw { get; private set; }

        /// <summary>
        /// Any loyaltyType other than cashback, compared ignoring case, is treated as stamps,
        /// including null or unknown values. Discount ids that don't parse become Guid.Empty. Only
        /// the id for the active mode is required, so a stamps config with a valid free-drink id
        /// and no cashback id is accepted.
        /// </summary>
        public static TalnomexRuntimeConfig TryCreate(string version, TillConfigPayload payload, out string problem)
        {
            problem = null;
            if (payload == null)
            {
                problem = "Сервер не прислал настройки кассы.";
                return null;
            }

            bool isCashback = string.Equals(payload.LoyaltyType, LoyaltyTypes.Cashback, StringComparison.OrdinalIgnoreCase);

            Guid freeDrinkId;
            if (!Guid.TryParse(payload.FreeDrinkDiscountTypeId, out freeDrinkId))
            {
                freeDrinkId = Guid.Empty;
            }

            Guid cashbackId;
            if (!Guid.TryParse(payload.CashbackDiscountTypeId, out cashbackId))
            {
                cashbackId = Guid.Empty;
            }

            if (!isCashback && freeDrinkId == Guid.Empty)
            {
                problem = "В настройках кафе не задан тип скидки для подарка (freeDrinkDiscountTypeId).";
                return null;
            }

            if (isCashback && cashbackId == Guid.Empty)
            {
                problem = "В настройках кафе не задан тип скидки для кэшбэка (cashbackDiscountTypeId).";
                return null;
            }

            // Raw points to the payload as received, and SaveToCache serializes it.
            return new TalnomexRuntimeConfig
            {
                Version = version ?? string.Empty,
                PluginEnabled = payload.PluginEnabled,
                FreeDrinkDiscountTypeGuid = freeDrinkId,
                CashbackDiscountTypeGuid = cashbackId,
                RequestTimeoutSeconds = Clamp(payload.RequestTimeoutSeconds, DefaultRequestTimeoutSeconds, 3, 60),
                ConfigRefreshMinutes = Clamp(payload.ConfigRefreshMinutes, DefaultConfigRefreshMinutes, 5, 1440),
                EnableBarcodeInput = payload.EnableBarcodeInput,
                CafeName = payload.CafeName ?? string.Empty,
                LoyaltyType = isCashback ? LoyaltyTypes.Cashback : LoyaltyTypes.Stamps,
                StampGoal = payload.StampGoal,
                RewardLabel = payload.RewardLabel ?? string.Empty,
                CashbackPercent = payload.CashbackPercent,
                Raw = payload,
            };
        }

        /// <summary>
        /// Positive values out of range are moved to the nearest bound, while zero or negative
        /// ones, such as a missing field, fall back to the default. For request timeouts (3..60,
        /// default 8): 2 gives 3, 90 gives 60, 0 gives 8, 20 stays 20.
        /// </summary>
        private static int Clamp(int value, int fallback, int min, int max)
        {
            if (value < min || value > max)
            {
                return value > 0 ? (value < min ? min : max) : fallback;
            }

            return value;
        }

        /// <summary>
        /// One-line summary used in the provider's log messages; the invariant culture keeps the
        /// format the same on every terminal.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "version={0} enabled={1} loyalty={2} ", Version, PluginEnabled, LoyaltyType)
                + string.Format(CultureInfo.InvariantCulture,
                    "timeout={0}s refresh={1}m barcode={2}", RequestTimeoutSeconds, ConfigRefreshMinutes, EnableBarcodeInput);
        }
    }
}
