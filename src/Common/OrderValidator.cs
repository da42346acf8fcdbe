/*
 * Decides whether an order may be sent by checking its status and payment types against the lists
 * in settings.
 */
using System.Collections.Generic;
using System.Linq;
using EvotorIikoPlugin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace EvotorIikoPlugin.Common
{
    public static class OrderValidator
    {
        private static readonly ILog Logger = PluginContext.Log;
        private static readonly Settings Settings = Settings.Default;

        internal static bool IsValidOrder(IOrder order)
        {
            if (order == null)
                return false;

            var validations = new List<bool>();

            // Each check runs only when its setting list is non-empty; with nothing configured,
            // validations stays empty, All returns true and the order passes.
            if (Settings.OrderStates.Count > 0)
            {
                var valid = Settings.OrderStates.Contains(order.Status.ToString());
                Logger.InfoFormat("Order state validation: {0}, current: {1}", valid, order.Status);
                validations.Add(valid);
            }


            // Orders with no payments skip this check; otherwise at least one payment's type name
            // must appear in the configured list.
            if (Settings.Payments.Count > 0 && order.Payments.Any())
            {
                var valid = order.Payments.Any(x=>Settings.Payments.Contains(x.Type.Name));
                Logger.InfoFormat("Order payments validation: {0}, current: {1}", valid, string.Concat(order.Payments.Select(x=>x.Type.Name)));
                validations.Add(valid);
            }

            Logger.InfoFormat("Order {0}/{1}, validation state: {2}", order.Number, order.Id, string.Join(",", validations));
            return validations.All(x => x);
        }
    }
}
