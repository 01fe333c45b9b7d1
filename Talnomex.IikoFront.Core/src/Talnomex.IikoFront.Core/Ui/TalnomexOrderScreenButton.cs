/*
 * Registers an order-screen button and runs one guest visit per press, blocking on each server
 * call. When an update panel is present, the press first asks whether to serve a guest or open the
 * panel. ServeGuest makes sure a runtime config exists, reads an identifier, looks the guest up,
 * may redeem the reward as a discount, asks for a unit count in stamps mode and posts a pending
 * accrual, stopping at the first failed call. ForGuestOnOrder fills each request, and the
 * accrual's id goes to AccrualTracker once the server accepts it.
 */
using System;
using System.Globalization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Services;
using Talnomex.IikoFront.Update;
using Talnomex.IikoFront.Web;

namespace Talnomex.IikoFront
{
    // The cashier's "Talnomex" button on the order edit screen: identifies the guest, shows their
    // stamps or cashback, redeems the reward as a discount on the order and registers an accrual
    // that AccrualTracker settles when the cheque is closed or deleted.
    internal sealed class TalnomexOrderScreenButton : IDisposable
    {
        // Guest codes issued by the Talnomex server are this many digits long.
        public const int GuestCodeLength = 6;

        private readonly TalnomexLocalConfig localConfig;
        private readonly TalnomexConfigProvider configProvider;
        private readonly TalnomexBackendClient backend;
        private readonly AccrualTracker accrualTracker;
        /// <summary>
        /// May be null; then the press goes straight to the guest flow and Title has no suffix.
        /// </summary>
        private readonly TalnomexUpdatePanel updatePanel;
        private readonly IDisposable buttonRegistration;

        public TalnomexOrderScreenButton(TalnomexLocalConfig localConfig, TalnomexConfigProvider configProvider,
            TalnomexBackendClient backend, AccrualTracker accrualTracker, TalnomexUpdatePanel updatePanel)
        {
            this.localConfig = localConfig;
            this.configProvider = configProvider;
            this.backend = backend;
            this.accrualTracker = accrualTracker;
            this.updatePanel = updatePanel;
            // The button is registered in the constructor, so it exists as long as this object
            // lives; Dispose removes it.
            buttonRegistration = PluginContext.Operations.AddButtonToOrderEditScreen("Talnomex", OnPressed);
        }

        private string Title
        {
            get { return TalnomexVersionInfo.DialogTitle + (updatePanel != null ? updatePanel.TitleSuffix : string.Empty); }
        }

        private void OnPressed((IOrder order, IOperationService os, IViewManager vm) x)
        {
            // Any exception below, such as a discount call refused by the host, is logged and
            // shown as a generic error instead of escaping the button callback.
            try
            {
                if (updatePanel != null)
                {
                    int choice = x.vm.ShowChooserPopup(Title, new[] { "Гость", "Обновления плагина" });
                    if (choice == 1)
                    {
                        updatePanel.Show(x.vm);
                        return;
                    }

                    // Index 0 is the guest flow; -1 from a cancelled chooser, or any other value,
                    // ends the press with nothing done.
                    if (choice != 0)
                    {
                        return;
                    }
                }

                ServeGuest(x.order, x.os, x.vm);
            }
            catch (Exception error)
            {
                PluginContext.Log.Error("Talnomex: unhandled error in the order screen button.", error);
                x.vm.ShowErrorPopup(Title, "Внутренняя ошибка плагина Talnomex. Подробности в журнале iikoFront.");
            }
        }

        private void ServeGuest(IOrder order, IOperationService os, IViewManager vm)
        {
            // Current can be null before the first successful fetch; one synchronous Refresh is
            // tried before giving up and showing LastProblem.
            TalnomexRuntimeConfig config = configProvider.Current;
            if (config == null)
            {
                configProvider.Refresh();
                config = configProvider.Current;
            }

            if (config == null)
            {
                vm.ShowErrorPopup(Title, "Настройки Talnomex не получены." + Environment.NewLine + Environment.NewLine + configProvider.LastProblem);
                return;
            }

            if (!config.PluginEnabled)
            {
                vm.ShowErrorPopup(Title, "Talnomex выключен для этого кафе.");
                return;
            }

            // The scanner flag comes from the cafe's config; null means the cashier cancelled,
            // while an empty line still goes on to Parse.
            string raw = vm.ShowKeyboardPopup(Title, "Код гостя, телефон или QR-код", config.EnableBarcodeInput);
            if (raw == null)
            {
                return;
            }

            GuestIdentifier identifier = GuestIdentifier.Parse(raw, GuestCodeLength);
            if (identifier.Kind == GuestIdentifierKind.Unrecognized)
            {
                vm.ShowErrorPopup(Title, "Не удалось распознать гостя. Введите код из " + GuestCodeLength
                    + " цифр, телефон или отсканируйте QR-код гостя.");
                return;
            }

            ApiOutcome<GuestResponse> lookup = backend.Guest(ForGuestOnOrder(new GuestRequest { Mode = RedeemModes.Lookup }, identifier, order));
            if (!lookup.Succeeded)
            {
                ReportFailure(vm, "lookup", identifier, lookup);
                return;
            }

            bool redeemed = false;
            string state = DescribeGuest(lookup.Response, config);
            // A guest with no reward and a cashier who answers no both fall through to the accrual
            // below, with redeemed left false.
            if (!lookup.Response.RewardAvailable)
            {
                vm.ShowOkPopup(Title, state);
            }
            else if (vm.ShowYesNoPopup(Title, state + Environment.NewLine + Environment.NewLine + "Списать награду на этот заказ?"))
            {
                // This is a second guest call, in redeem mode; the discount below follows this
                // response's RewardType and RedeemedSum, not the lookup's.
                ApiOutcome<GuestResponse> redeem = backend.Guest(ForGuestOnOrder(new GuestRequest { Mode = RedeemModes.Redeem }, identifier, order));
                if (!redeem.Succeeded)
                {
                    ReportFailure(vm, "redeem", identifier, redeem);
                    return;
                }

                // Only cashback becomes a sum discount: for example, RedeemedSum 150 adds a 150
                // discount of the cashback type. Any other reward type, including null, adds the
                // free-drink type with no sum.
                if (redeem.Response.RewardType == RewardTypes.Cashback)
                {
                    os.AddDiscount(order, config.CashbackDiscountTypeGuid, redeem.Response.RedeemedSum);
                }
                else
                {
                    os.AddDiscount(order, config.FreeDrinkDiscountTypeGuid, null);
                }

                redeemed = true;
                PluginContext.Log.Info("Talnomex: reward " + redeem.Response.RewardType + " redeemed on order " + order.Id
                    + " guest=" + identifier.LogSafeValue + " sum=" + redeem.Response.RedeemedSum.ToString(CultureInfo.InvariantCulture));
            }

            int quantity = 1;
            if (config.LoyaltyType == LoyaltyTypes.Stamps)
            {
                string units = vm.ShowKeyboardPopup(Title, "Сколько единиц купил гость? (пусто — 1)", false);
                // Cancelling here ends the flow without registering an accrual, even after a
                // redemption whose discount is already on the order.
                if (units == null)
                {
                    return;
                }

                // Blank input keeps 1 and " 3 " gives 3, while 0, -2 or text are rejected.
                if (units.Trim().Length > 0 && (!int.TryParse(units.Trim(), out quantity) || quantity < 1))
                {
                    vm.ShowErrorPopup(Title, "Количество должно быть целым числом больше нуля. Начисление не зарегистрировано.");
                    return;
                }
            }

            // A fresh id for each press; the server flags a repeat of this id in the same state as
            // a duplicate.
            string requestId = Guid.NewGuid().ToString();
            ApiOutcome<AccrualResponse> accrual = backend.Accrue(ForGuestOnOrder(new AccrualRequest
            {
                RequestId = requestId,
                State = AccrualStates.Pending,
                OrderNumber = order.Number.ToString(CultureInfo.InvariantCulture),
                TerminalId = os.GetHostTerminal().Id.ToString(),
                RedeemedOnSameVisit = redeemed,
                Quantity = quantity,
                ClientTimestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            }, identifier, order));
            if (!accrual.Succeeded)
            {
                ReportFailure(vm, "accrual", identifier, accrual);
                return;
            }

            accrualTracker.TrackPending(order.Id, requestId, identifier, redeemed, quantity);
            vm.ShowOkPopup(Title, "Начисление зарегистрировано. Оно завершится, когда чек будет закрыт.");
        }

        // Fills the fields every guest call and accrual carries: the guest, the cafe and the order.
        private T ForGuestOnOrder<T>(T request, GuestIdentifier identifier, IOrder order) where T : GuestOrderRequest
        {
            request.Code = identifier.CodeOrNull;
            request.Phone = identifier.PhoneOrNull;
            request.Uid = identifier.UidOrNull;
            request.CafeId = localConfig.CafeId;
            request.OrderId = order.Id.ToString();
            // Read at call time, so an accrual sent after a redemption carries the order sum with
            // that discount already applied, as the host computes ResultSum.
            request.OrderSum = order.ResultSum;
            request.PluginVersion = TalnomexBackendClient.PluginVersion;
            return request;
        }

        private static string DescribeGuest(GuestResponse guest, TalnomexRuntimeConfig config)
        {
            string name = string.IsNullOrWhiteSpace(guest.Name) ? "Гость" : guest.Name;
            // The config's loyalty type, not the response, picks the wording: cashback 120.5 shows
            // as "кэшбэк 120.50 ₽.", and 7 stamps with a goal of 10 as "штампов 7 из 10." plus the
            // reward label when one is available.
            if (config.LoyaltyType == LoyaltyTypes.Cashback)
            {
                return name + ": кэшбэк " + guest.CashbackBalance.ToString("0.00", CultureInfo.InvariantCulture) + " ₽.";
            }

            return name + ": штампов " + guest.Stamps + " из " + config.StampGoal
                + (guest.RewardAvailable ? ", доступна награда «" + config.RewardLabel + "»." : ".");
        }

        private void ReportFailure<TResponse>(IViewManager vm, string call, GuestIdentifier identifier, ApiOutcome<TResponse> outcome)
            where TResponse : class, IApiResponse
        {
            // A transport failure has no response, so errorCode logs as "-". The technical detail,
            // or the display message when there is none, goes only to the log.
            PluginContext.Log.Warn("Talnomex: " + call + " failed for guest " + identifier.LogSafeValue + ". errorCode="
                + (outcome.Response != null ? outcome.Response.ErrorCode : "-") + " detail=" + (outcome.TechnicalDetail ?? outcome.DisplayMessage));
            vm.ShowErrorPopup(Title, outcome.DisplayMessage);
        }

        public void Dispose()
        {
            buttonRegistration?.Dispose();
        }
    }
}
