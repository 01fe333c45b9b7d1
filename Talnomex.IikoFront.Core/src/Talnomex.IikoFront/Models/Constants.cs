/*
 * Lowercase string values for loyalty, reward, accrual, redeem and role fields. TryCreate compares
 * the server's loyaltyType to LoyaltyTypes.Cashback ignoring case and stores one of the two
 * LoyaltyTypes values.
 */
namespace Talnomex.IikoFront.Models
{
    internal static class LoyaltyTypes
    {
        public const string Stamps = "stamps";
        public const string Cashback = "cashback";
    }

    internal static class RewardTypes
    {
        public const string FreeDrink = "free_drink";
        public const string Cashback = "cashback";
    }

    internal static class AccrualStates
    {
        public const string Pending = "pending";
        public const string Confirmed = "confirmed";
        public const string Cancelled = "cancelled";
    }

    internal static class RedeemModes
    {
        public const string Lookup = "lookup";
        public const string Redeem = "redeem";
    }

    internal static class GuestRoles
    {
        public const string Admin = "admin";
        public const string Staff = "staff";
        public const string Customer = "customer";
    }
}
