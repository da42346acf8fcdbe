// Stand-in for iiko Front, the host, doing the host's part and no more: it sets the data-storage folder, creates the
// real PluginMain, pushes one OrderChanged event for each order of a JSON file, and on Enter or at the end of its input
// disposes the plug-in. It grants and checks no iiko licence.
using System;
using System.Collections.Generic;
using System.IO;
using EvotorIikoPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;

namespace Front
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length > 1)
                PluginContext.Integration.DataStorageDirectoryPath = Path.GetFullPath(args[1]);
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new DataResolver() });

            using (var plugin = new PluginMain())
            {
                foreach (JObject json in JArray.Parse(File.ReadAllText(args[0])))
                {
                    var order = json.GetValue("deliveryStatus", StringComparison.OrdinalIgnoreCase) == null
                        ? (IOrder)json.ToObject<Order>(serializer)
                        : json.ToObject<DeliveryOrder>(serializer);
                    PluginContext.Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
                }

                Console.WriteLine("Press Enter to close");
                Console.ReadLine();
            }
        }

        private class DataResolver : DefaultContractResolver
        {
            private static readonly Dictionary<Type, Type> DataClasses = new Dictionary<Type, Type>
            {
                { typeof(IUser), typeof(User) },
                { typeof(IProduct), typeof(Product) },
                { typeof(IPaymentType), typeof(PaymentType) },
                { typeof(IPaymentItem), typeof(PaymentItem) },
                { typeof(IOrderItem), typeof(OrderProductItem) },
                { typeof(IOrderModifierItem), typeof(OrderModifierItem) }
            };

            protected override JsonContract CreateContract(Type objectType)
            {
                return base.CreateContract(DataClasses.TryGetValue(objectType, out var dataClass) ? dataClass : objectType);
            }
        }
    }
}
