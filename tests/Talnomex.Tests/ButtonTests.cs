/*
 * Drives the cashier's Talnomex button through a Till, answering its popups in order, and checks
 * what reaches the log, the order's discounts and the guest's balance. Accruals are settled by
 * finishing the order on the host. The backend keeps guest balances in memory between requests, so
 * a later press in the same test sees what an earlier one changed.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Services;
using Talnomex.IikoFront.Web;
using Xunit;

namespace Talnomex.Tests
{
    // The cashier's button and the settlement of its accruals, and the branches they rest on.
    public sealed class ButtonTests
    {
        [Fact]
        public void StampsGuestRedeemsAFreeDrink_AndClosingTheOrderConfirmsTheAccrual()
        {
            using (var till = new Till("0.5.0"))
            {
                till.StartCore();
                // The answers feed the button's popups in the order given, and reads past the last
                // one give null; here "y" takes the free drink that the lookup offers.
                till.Press("Talnomex", "1", "123456", "y", "2");

                // 7 of 6 puts the guest past the goal, so the reward is offered before the redeem.
                Assert.Contains("Анна: штампов 7 из 6, доступна награда «Бесплатный напиток».", till.Log);
                // The redeem puts exactly one discount on the order, with this type id.
                Assert.Equal(new Guid("d15c0000-0000-4000-8000-000000000001"), till.Host.Order.Discounts.Single().DiscountTypeId);
                Assert.Contains("Начисление зарегистрировано. Оно завершится, когда чек будет закрыт.", till.Log);

                // Closing the order is what sends the 'confirmed' state for the pending accrual.
                till.Host.Finish(OrderStatus.Closed);
                Assert.Contains("Talnomex: accrual confirmed for order " + till.Host.Order.Id, till.Log);
                till.Host.NewOrder(500m);
                // A phone lookup on a new order reaches the same guest. The redeem took the goal
                // of 6 from 7, leaving 1. The backend adds the accrual's quantity on confirm, so
                // the 3 shown is 1 + 2 if the first press's last answer, "2", was that quantity.
                till.Press("Talnomex", "1", "8 (916) 123-45-67");
                Assert.Contains("POPUP [Talnomex 0.5.0] Анна: штампов 3 из 6.", till.Log);
            }
        }

        [Fact]
        public void CashbackGuestRedeemsFromTheBalance_ADeletedOrderCancelsAndAClosedOneAccrues()
        {
            using (var till = new Till("0.5.0"))
            {
                till.UseCafe("demo-cashback", "cashback-secret-91bc");
                till.StartCore();
                // The QR answer is guest JSON carrying a uid, and "y" redeems from the cashback
                // balance.
                till.Press("Talnomex", "1", "{\"t\":\"guest\",\"uid\":\"darya-qr-0005-abcdefghij\"}", "y");
                Assert.Contains("Дарья: кэшбэк 150.00 ₽.", till.Log);
                // The 150.00 balance comes off the order, which leaves 850.
                Assert.Equal(850m, till.Host.Order.ResultSum);
                // Deleting the order sends 'cancelled'. The backend changes no balance for that
                // state.
                till.Host.Finish(OrderStatus.Deleted);
                Assert.Contains("Talnomex: accrual cancelled for order", till.Log);

                till.Host.NewOrder(200m);
                // No answer is left after the code, so every later question reads null.
                till.Press("Talnomex", "1", "678901");
                till.Host.Finish(OrderStatus.Closed);
                // This lookup after the close shows the cashback credited by the confirmed accrual
                // on the 200 order. The backend credits orderSum × cashbackPercent / 100, rounded
                // to two places.
                till.Press("Talnomex", "1", "678901");
                Assert.Contains("Егор: кэшбэк 10.00 ₽.", till.Log);
                // Code 567890 finds Дарья again, and her 0.00 is what the earlier redeem left: the
                // cancel gave nothing back.
                till.Press("Talnomex", "1", "567890");
                Assert.Contains("Дарья: кэшбэк 0.00 ₽.", till.Log);
            }
        }

        [Fact]
        public void GuestFlow_StopsWithAnErrorPopup_WhenOffUnrecognizedUnknownOrTheRedeemIsRefused()
        {
            using (var off = new Till("0.5.0"))
            {
                // The runtime config of this cafe turns Talnomex off, so the flow ends at an error
                // popup with only the menu answer given.
                off.UseCafe("demo-off", "off-secret-44d0");
                off.StartCore();
                off.Press("Talnomex", "1");
                Assert.Contains("ERROR POPUP [Talnomex 0.5.0] Talnomex выключен для этого кафе.", off.Log);
            }

            using (var till = new Till("0.5.0"))
            {
                till.StartCore();
                // "hello" is neither a code, a phone nor a guest QR.
                till.Press("Talnomex", "1", "hello");
                Assert.Contains("Не удалось распознать гостя.", till.Log);
                // 999999 parses as a code but matches no guest, so the backend's 404 message
                // becomes the popup.
                till.Press("Talnomex", "1", "999999");
                Assert.Contains("ERROR POPUP [Talnomex 0.5.0] Гость не найден в этом кафе.", till.Log);

                // Глеб has just enough stamps; another till redeems them while this cashier confirms.
                till.Press("Talnomex", "1", "456789", (Func<string>)(() => RedeemElsewhere("456789")));
                // The other till's redeem left 6 − 6 = 0 stamps, so this till's redeem gets the
                // 409 refusal. The flow stops with no discount and no pending accrual.
                Assert.Contains("Штампов недостаточно для награды: 0 из 6.", till.Log);
                Assert.Empty(till.Host.Order.Discounts);
                Assert.DoesNotContain("accrual pending", till.Log);
            }
        }

        [Fact]
        public void Settlement_IgnoresAnotherTerminalsClose_AndATransportFailureLeavesTheAccrualPending()
        {
            using (var till = new Till())
            {
                // Port 1 has no listener, so every send from this tracker fails at transport.
                var local = new TalnomexLocalConfig { BaseUrl = "https://localhost:1/", CafeId = "demo", SharedSecret = "demo-secret-7f3a", BootstrapTimeoutSeconds = 5 };
                using (var client = new TalnomexBackendClient(local))
                using (var tracker = new AccrualTracker(local, client))
                {
                    // The tracker watches the till's current order with request id request-1.
                    tracker.TrackPending(till.Host.Order.Id, "request-1", GuestIdentifier.ForCode("123456"), false, 1);
                    // A close that carries a Guid other than the till's own is passed over, so no
                    // 'confirmed' send is tried.
                    till.Host.Finish(OrderStatus.Closed, Guid.NewGuid());
                    Assert.DoesNotContain("'confirmed'", till.Log);
                    // The till's own close tries 'confirmed'; the send fails and the accrual stays
                    // pending.
                    till.Host.Finish(OrderStatus.Closed);
                    Assert.Contains("Talnomex: FAILED to send 'confirmed' accrual for order " + till.Host.Order.Id, till.Log);
                }

                // Leaving the using disposes the tracker, which logs each accrual still pending as
                // order/requestId.
                Assert.Contains("1 accrual(s) still pending at shutdown: " + till.Host.Order.Id + "/request-1", till.Log);
            }
        }

        [Fact]
        public void GuestIdentifier_ParsesCodesRussianPhonesAndGuestQr()
        {
            // With 6 as the second argument, a six-digit input with spaces around it comes back as
            // the code, while the five-digit "12345" below does not.
            Assert.Equal("123456", GuestIdentifier.Parse(" 123456 ", 6).CodeOrNull);
            // A leading 8 and a +7 both give the same +7 form, with spaces, brackets, dashes and
            // dots dropped.
            Assert.Equal("+79161234567", GuestIdentifier.Parse("8 (916) 123-45-67", 6).PhoneOrNull);
            Assert.Equal("+79161234567", GuestIdentifier.Parse("+7 916 123.45.67", 6).PhoneOrNull);
            Assert.Equal("anna-qr-0001-abcdefghij", GuestIdentifier.Parse("{\"t\":\"guest\",\"uid\":\"anna-qr-0001-abcdefghij\"}", 6).UidOrNull);
            // Empty input, a short code, a +8 number, QR JSON without "t" and broken JSON all come
            // back Unrecognized.
            foreach (string raw in new[] { "", "12345", "+8 916 123 45 67", "{\"uid\":\"short\"}", "{not json" })
                Assert.Equal(GuestIdentifierKind.Unrecognized, GuestIdentifier.Parse(raw, 6).Kind);
        }

        private static string RedeemElsewhere(string code)
        {
            // This client uses the backend on its default port, so its redeem lands before the
            // cashier's own. Returning "y" then answers the cashier's confirm question.
            var local = new TalnomexLocalConfig { BaseUrl = "https://localhost/", CafeId = "demo", SharedSecret = "demo-secret-7f3a", BootstrapTimeoutSeconds = 5 };
            using (var client = new TalnomexBackendClient(local))
                Assert.True(client.Guest(new GuestRequest { Mode = RedeemModes.Redeem, CafeId = "demo", Code = code }).Succeeded);
            return "y";
        }
    }
}
