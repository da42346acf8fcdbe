/*
 * Receives order-change notifications and turns qualifying orders into JSON files for upload.
 * OnNext routes delivery orders to the delivery overload of TrySend and all others to the common
 * one. Each overload checks its conditions through OrderValidator. Send then builds a licensed
 * Order holding one bill and hands it to OrderWriter.
 */
using System;
using EvotorIikoPlugin.Common.Extensions;
using EvotorIikoPlugin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace EvotorIikoPlugin.Common
{
    internal class OrderObservable : IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly ILog _logger = PluginContext.Log;

        public void OnCompleted()
        {
            _logger.Info("Order observer has completed");
        }

        public void OnError(Exception error)
        {
            _logger.Error("OrderObservable error received:", error);
        }

        public void OnNext(EntityChangedEventArgs<IOrder> @event)
        {
            _logger.InfoFormat("Table order changed, id {0}, entity status {1}, order state: {2}",
                @event.Entity.Id, @event.EventType, @event.Entity.Status);
            var order = @event.Entity;

            try
            {
                if (order != null)
                {
                    // The pattern match selects the IDeliveryOrder overload; without it every
                    // order would take the common path and skip the delivery-state and courier
                    // checks.
                    if (order is IDeliveryOrder delivery)
                        TrySend(delivery);
                    else
                        TrySend(order);
                }
                else
                {
                    PluginContext.Log.Warn("Received empty order");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat("Error while processing order {0} : {1}",
                    order?.Number, e.Message);
            }
        }

        private void TrySend(IOrder order)
        {
            PluginContext.Log.InfoFormat("Try to send order {0}/{1} as common", order.Number, order.Id);
            try
            {
                // Exceptions are caught per send, so one failing order does not stop the handling
                // of later notifications.
                if (OrderValidator.IsValidOrder(order))
                    Send(order);
            }
            catch (Exception e)
            {
                _logger.Error("Error while processing order", e);
            }
        }

        private void TrySend(IDeliveryOrder order)
        {
            PluginContext.Log.InfoFormat("Try to send order {0}/{1} as delivery", order.Number, order.Id);
            try
            {
                // A delivery is sent only once its delivery status equals the configured state and
                // a courier is assigned, and it must also pass the common validation.
                if (order.DeliveryStatus == Settings.Default.DeliveryState &&
                    order.Courier != null &&
                    OrderValidator.IsValidOrder(order))
                    Send(order);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error while processing order", e);
            }
        }

        private void Send(IOrder order)
        {
            _logger.Info($"Sending {order.Id} as table order");
            var o = new Contracts.Order().AttachLicence();
            // For a delivery with a courier, the courier's name becomes the waiter; when TryToBill
            // returns false, its bill is discarded and ToBill is called again.
            o.Bills.Add(order is IDeliveryOrder delivery && delivery.TryToBill(out var bill) ? bill : order.ToBill());
            // The file is named by order id, so a later change to the same order overwrites the
            // earlier file.
            OrderWriter.WriteOrder(order.Id, o);
        }
    }
}
