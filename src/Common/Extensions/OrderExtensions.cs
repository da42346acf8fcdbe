/*
 * Converts front-office orders into the plugin's Bill and Dish contracts and serializes the
 * resulting Order to camel-case JSON. ToBill walks the non-deleted product items and their
 * assigned modifiers. TryToBill reuses it for deliveries and puts the courier's name in place of
 * the waiter. ToJson stamps the configured licence key before serializing, and OrderObservable
 * calls these to build what OrderWriter saves.
 */
using System;
using System.Linq;
using EvotorIikoPlugin.Contracts;
using EvotorIikoPlugin.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace EvotorIikoPlugin.Common.Extensions
{
    public static class OrderExtensions
    {
        private static readonly Settings Settings = Settings.Default;
        private static readonly ILog Logger = PluginContext.Log;

        public static Bill ToBill(this IOrder order)
        {
            Logger.InfoFormat("Fetched iiko order: {0}", order.Number);
            // Deleted items are dropped here, and the OfType below also skips any item that is not
            // a product item.
            var items = order.Items.Where(x => x.Deleted is false);
            // FullSum is the total actually paid across all payments, not the order's own result
            // sum.
            var paymentSum = Convert.ToSingle(order.Payments.Sum(x => x.Sum));
            var paymentDiscount = order.ResultSum != decimal.Zero 
                ? paymentSum / (float)order.ResultSum 
                : 1F;
            var bill = new Bill
            {
                Id = order.Id,
                Number = order.Number,
                Waiter = order.Waiter?.Name,
                Time = order.OpenTime,
                FullSum = paymentSum
            };

            // add products and modifier products
            foreach (var orderProductItem in items.OfType<IOrderProductItem>())
            {
                Logger.InfoFormat("Fetched iiko product: {0}", orderProductItem);
                // The item's result sum after discounts; a value at or below zero is stored as 0,
                // so a dish never carries a negative total.
                var totalWDiscounts =
                    Convert.ToSingle(orderProductItem.ResultSum);
                var dish = new Dish
                {
                    ProductId = orderProductItem.Product.Id,
                    ProductName = orderProductItem.Product.Name,
                    Amount = Convert.ToSingle(orderProductItem.Amount),
                    Price = Convert.ToSingle(orderProductItem.Price),
                    ResultWDiscount = totalWDiscounts <= 0 ? 0 : totalWDiscounts
                };
                // add modifiers
                if (orderProductItem.AssignedModifiers.Count > 0)
                    foreach (var orderItemModifier in orderProductItem.AssignedModifiers)
                    {
                        var totalModifierWDiscounts =
                            Convert.ToSingle(orderItemModifier.ResultSum);
                        // Each modifier becomes a nested Dish whose Price holds its discounted
                        // total rather than a unit price, clamped at 0 like the parent.
                        dish.Modifiers.Add(new Dish
                        {
                            ProductId = orderItemModifier.Product.Id,
                            ProductName = orderItemModifier.Product.Name,
                            Amount = Convert.ToSingle(orderItemModifier.Amount),
                            Price = totalModifierWDiscounts <= 0 ? 0 : totalModifierWDiscounts,
                            ResultWDiscount = totalModifierWDiscounts <= 0 ? 0 : totalModifierWDiscounts
                        });
                    }

                bill.Dishes.Add(dish);
            }

            return bill;
        }

        private static float GetTotalWDiscounts(this Dish dish)
        {
            // Recursive total: Price 100, Amount 2 and Discount 0.25 give 200 - 50 = 150, plus the
            // same figure computed for every modifier.
            var total = dish.Price * dish.Amount;
            var totalDiscount = total * dish.Discount;
            var totalWDiscounts = total - totalDiscount;
            return totalWDiscounts + dish.Modifiers.Sum(x => x.GetTotalWDiscounts());
        }


        public static bool TryToBill(this IDeliveryOrder delivery, out Bill bill)
        {
            // The bill is built and returned through the out parameter even when false comes back;
            // false only means no courier is assigned, and the waiter then stays as ToBill set it.
            bill = delivery.ToBill();
            if (delivery.Courier == null)
            {
                return false;
            }
            
            bill.Waiter = delivery.Courier.Name;

            return true;
        }

        public static Order AttachLicence(this Order order)
        {
            order.LicenseKey = Settings.LicenseKey;
            return order;
        }

        public static string ToJson(this Order order)
        {
            Logger.Info("Attempt to convert order to json");
            order.AttachLicence();
            try
            {
                // Camel-case naming turns LicenseKey into licenseKey and FullSum into fullSum in
                // the output.
                var serializerSettings = new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                };
                return JsonConvert.SerializeObject(order, serializerSettings);
            }
            catch (Exception e) { Logger.Error("Unexepted exception:", e); }
            // Reached only when serialization throws: the error is logged and the caller receives
            // null instead of an exception.
            return null;
        }
    }
}
