using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Web;

namespace Talnomex.IikoFront.Services
{
    /// <summary>
    /// One accrual a cashier applied that has not been settled yet: the facts the settlement
    /// request needs and that only the click knows, plus <see cref="CreatedUtc"/>, stamped when
    /// the click was tracked.
    /// </summary>
    internal sealed class PendingAccrual
    {
        public string RequestId { get; set; }
        public GuestIdentifier Identifier { get; set; }

        /// <summary>
        /// Whether the guest also redeemed on the same visit; sent to the backend with the settlement.
        /// </summary>
        public bool RedeemedOnSameVisit { get; set; }

        /// <summary>
        /// How many units the purchased good was sold in (>= 1); sent to the backend with the settlement.
        /// </summary>
        public int Quantity { get; set; }

        public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// After a cashier applies an accrual, keeps the facts known at click time and sends ONE
    /// accrual request (with the same requestId) once the cheque is settled: 'confirmed' when
    /// the order closes (Order.Status -&gt; Closed), 'cancelled' when it is removed
    /// (Order.Status -&gt; Deleted). A transport failure leaves the entry pending; a success or
    /// a backend rejection removes it.
    ///
    /// Thread model: the Order.Status transitions arrive on iikoFront notification threads.
    /// The pending map and the settled set are concurrent.
    ///
    /// SAFETY CONTRACT: this class observes order notifications, makes network calls and
    /// writes log lines. It never cancels, alters or blocks order events, and per-order
    /// failures are caught and logged - one order's failures must not break another's accrual.
    /// </summary>
    internal sealed class AccrualTracker : IDisposable
    {
        private readonly TalnomexLocalConfig local;
        private readonly TalnomexBackendClient client;
        private readonly Guid hostTerminalId;
        /// <summary>
        /// Popped in Dispose, so the subscriptions are undone in reverse order.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private readonly ConcurrentDictionary<Guid, PendingAccrual> pending = new ConcurrentDictionary<Guid, PendingAccrual>();
        /// <summary>
        /// The order ids already settled once. It stops a repeated Closed or Deleted notification
        /// from sending again; the byte value is unused.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> settled = new ConcurrentDictionary<Guid, byte>();

        public AccrualTracker(TalnomexLocalConfig local, TalnomexBackendClient client)
        {
            if (local == null) throw new ArgumentNullException(nameof(local));
            if (client == null) throw new ArgumentNullException(nameof(client));
            this.local = local;
            this.client = client;
            hostTerminalId = ResolveHostTerminalId();

            // OrderChanged fires on every change, so one order can arrive with a Closed or Deleted
            // status more than once. ShouldReact filters out the repeats.
            subscriptions.Push(PluginContext.Notifications.OrderChanged
                .Select(e => e.Entity)
                .Where(o => o != null && o.Status == OrderStatus.Closed)
                .Subscribe(
                    o => SafeHandle(o, OnOrderClosed),
                    ex => PluginContext.Log.Error("Talnomex: OrderChanged(Closed) stream faulted.", ex)));

            subscriptions.Push(PluginContext.Notifications.OrderChanged
                .Select(e => e.Entity)
                .Where(o => o != null && o.Status == OrderStatus.Deleted)
                .Subscribe(
                    o => SafeHandle(o, OnOrderCancelled),
                    ex => PluginContext.Log.Error("Talnomex: OrderChanged(Deleted) stream faulted.", ex)));

            PluginContext.Log.Info("Talnomex: accrual tracker subscribed to order lifecycle events.");
        }

        /// <summary>
        /// Arms settlement for a successfully applied accrual: when the cheque later closes
        /// or is cancelled, the backend is told the matching final state.
        /// <paramref name="redeemedOnSameVisit"/> and <paramref name="quantity"/> (at least 1)
        /// are carried untouched to the settlement request.
        /// </summary>
        public void TrackPending(Guid orderId, string requestId, GuestIdentifier identifier,
            bool redeemedOnSameVisit, int quantity)
        {
            var entry = new PendingAccrual
            {
                RequestId = requestId,
                Identifier = identifier,
                RedeemedOnSameVisit = redeemedOnSameVisit,
                Quantity = quantity < 1 ? 1 : quantity,
                CreatedUtc = DateTime.UtcNow
            };
            // A second press on the same order replaces the earlier entry and its requestId. The
            // earlier requestId is never settled by this tracker.
            pending[orderId] = entry;
            byte ignored;
            // Re-arms an order that was already settled, so its next close or delete is sent
            // again.
            settled.TryRemove(orderId, out ignored);
            PluginContext.Log.Info(
                "Talnomex: accrual pending for order " + orderId + ". requestId=" + requestId +
                " guest=" + identifier.LogSafeValue +
                " quantity=" + entry.Quantity);
        }

        /// <summary>Isolates per-order failures so one bad order never breaks accrual for others.</summary>
        private void SafeHandle(IOrder order, Action<IOrder> handler)
        {
            try
            {
                handler(order);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex: error while handling an order lifecycle event.", ex);
            }
        }

        private void OnOrderClosed(IOrder order)
        {
            if (!ShouldReact(order)) return;
            // Sends the order's sum at close, not the sum recorded at the press.
            Send(order, AccrualStates.Confirmed, order.ResultSum);
        }

        private void OnOrderCancelled(IOrder order)
        {
            if (!ShouldReact(order)) return;
            Send(order, AccrualStates.Cancelled, order.ResultSum);
        }

        /// <summary>True for an order with a pending accrual, at most once (settled set); lifecycle events on other orders are a cheap early out.</summary>
        private bool ShouldReact(IOrder order)
        {
            if (!pending.ContainsKey(order.Id)) return false;
            // Never treat another terminal's change as this order's close or cancellation.
            if (hostTerminalId != Guid.Empty && order.LastChangedTerminalId != hostTerminalId) return false;
            // Only the first caller for an order gets true. After a transport failure the entry
            // stays in pending but the id stays in settled, so later notifications do not resend
            // it. It remains until TrackPending re-arms the order or Dispose lists it.
            return settled.TryAdd(order.Id, 0);
        }

        private void Send(IOrder order, string state, decimal orderSum)
        {
            PendingAccrual entry;
            // The entry can be gone if the order was re-tracked or removed between ShouldReact and
            // here.
            if (!pending.TryGetValue(order.Id, out entry)) return;

            var request = new AccrualRequest
            {
                RequestId = entry.RequestId,
                State = state,
                Code = entry.Identifier.CodeOrNull,
                Phone = entry.Identifier.PhoneOrNull,
                Uid = entry.Identifier.UidOrNull,
                CafeId = local.CafeId,
                OrderId = order.Id.ToString(),
                OrderNumber = order.Number.ToString(),
                TerminalId = hostTerminalId == Guid.Empty ? "unknown" : hostTerminalId.ToString(),
                OrderSum = orderSum,
                RedeemedOnSameVisit = entry.RedeemedOnSameVisit,
                Quantity = entry.Quantity < 1 ? 1 : entry.Quantity,
                ClientTimestamp = DateTime.UtcNow.ToString("o"),
                PluginVersion = TalnomexBackendClient.PluginVersion
            };

            // A synchronous network call made on the notification thread that delivered the status
            // change.
            var outcome = client.Accrue(request);
            if (outcome.Succeeded)
            {
                PluginContext.Log.Info(
                    "Talnomex: accrual " + state + " for order " + order.Id + ". requestId=" + entry.RequestId +
                    " accrualId=" + outcome.Response?.AccrualId +
                    " duplicate=" + outcome.Response?.Duplicate);
                PendingAccrual removed;
                pending.TryRemove(order.Id, out removed);
            }
            else if (outcome.IsTransportError)
            {
                PluginContext.Log.Error(
                    "Talnomex: FAILED to send '" + state + "' accrual for order " + order.Id + ". " +
                    "requestId=" + entry.RequestId + " detail=" + outcome.TechnicalDetail);
            }
            else
            {
                PluginContext.Log.Warn(
                    "Talnomex: backend rejected '" + state + "' accrual for order " + order.Id + ". " +
                    "requestId=" + entry.RequestId + " errorCode=" + outcome.Response?.ErrorCode);
                PendingAccrual removed;
                pending.TryRemove(order.Id, out removed);
            }
        }

        /// <summary>Resolves the terminal running iikoFront so changes made on other terminals are ignored; falls back to Guid.Empty.</summary>
        private static Guid ResolveHostTerminalId()
        {
            try
            {
                return PluginContext.Operations.GetHostTerminal().Id;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex: could not resolve host terminal id for the accrual tracker. " + ex);
                return Guid.Empty;
            }
        }

        public void Dispose()
        {
            while (subscriptions.Any())
            {
                var sub = subscriptions.Pop();
                try { sub.Dispose(); }
                catch (System.Runtime.Remoting.RemotingException) { /* remoted observable is already gone on the way out - nothing to unsubscribe */ }
                catch (Exception ex) { PluginContext.Log.Error("Talnomex: error disposing an accrual subscription.", ex); }
            }

            // Entries still pending are only written to the log here; nothing in this class sends
            // or stores them.
            if (!pending.IsEmpty)
            {
                PluginContext.Log.Warn("Talnomex: " + pending.Count + " accrual(s) still pending at shutdown: " +
                                        String.Join(", ", pending.Select(kv => kv.Key + "/" + kv.Value.RequestId)));
            }
        }
    }
}
