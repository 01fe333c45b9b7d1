using System.Runtime.Serialization;
using Talnomex.IikoFront.Services;

namespace Talnomex.IikoFront.Web
{
    /// <summary>Гость и заказ, о которых запрос: общие поля запроса о госте и начисления.</summary>
    [DataContract]
    internal abstract class GuestOrderRequest
    {
        /// <summary>
        /// The Name values are the JSON keys on the wire. Renaming a property is harmless, but
        /// changing a Name changes the payload the server receives.
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "phone")]
        public string Phone { get; set; }

        [DataMember(Name = "uid")]
        public string Uid { get; set; }

        [DataMember(Name = "cafeId")]
        public string CafeId { get; set; }

        [DataMember(Name = "orderId")]
        public string OrderId { get; set; }

        /// <summary>
        /// decimal keeps the sum exact through serialization, with no binary rounding of kopecks.
        /// </summary>
        [DataMember(Name = "orderSum")]
        public decimal OrderSum { get; set; }

        [DataMember(Name = "pluginVersion")]
        public string PluginVersion { get; set; }
    }

    /// <summary>Начисление по чеку: pending при нажатии кассира, затем confirmed или cancelled с тем же requestId.</summary>
    [DataContract]
    internal sealed class AccrualRequest : GuestOrderRequest
    {
        /// <summary>
        /// One accrual reuses the same value for its pending send and its later confirmed or
        /// cancelled send. The response's Duplicate flag reports a repeat of this id in the same
        /// State.
        /// </summary>
        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "orderNumber")]
        public string OrderNumber { get; set; }

        [DataMember(Name = "terminalId")]
        public string TerminalId { get; set; }

        /// <summary>
        /// Value-type members are always written. An unset flag goes out as false, and an unset
        /// Quantity below goes out as 0.
        /// </summary>
        [DataMember(Name = "redeemedOnSameVisit")]
        public bool RedeemedOnSameVisit { get; set; }

        [DataMember(Name = "quantity")]
        public int Quantity { get; set; }

        [DataMember(Name = "clientTimestamp")]
        public string ClientTimestamp { get; set; }
    }

    [DataContract]
    internal sealed class AccrualResponse : ApiResponse
    {
        [DataMember(Name = "accrualId")]
        public string AccrualId { get; set; }

        /// <summary>Сервер уже обработал этот requestId в этом состоянии.</summary>
        [DataMember(Name = "duplicate")]
        public bool Duplicate { get; set; }
    }

    /// <summary>Запрос о госте: lookup показывает его состояние, redeem списывает награду.</summary>
    [DataContract]
    internal sealed class GuestRequest : GuestOrderRequest
    {
        [DataMember(Name = "mode")]
        public string Mode { get; set; }
    }

    [DataContract]
    internal sealed class GuestResponse : ApiResponse
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "stamps")]
        public int Stamps { get; set; }

        [DataMember(Name = "cashbackBalance")]
        public decimal CashbackBalance { get; set; }

        [DataMember(Name = "rewardAvailable")]
        public bool RewardAvailable { get; set; }

        /// <summary>Что списано при redeem: free_drink или cashback (RewardTypes).</summary>
        [DataMember(Name = "rewardType")]
        public string RewardType { get; set; }

        /// <summary>Сумма, списанная с кэшбэка при redeem.</summary>
        [DataMember(Name = "redeemedSum")]
        public decimal RedeemedSum { get; set; }
    }
}
