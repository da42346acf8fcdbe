/*
 * Drives the real PluginMain through the stubbed host. Start reloads Settings.Default and builds a
 * plug-in on a fresh OrderChanged subject, and Push feeds it an order. The tests then look for the
 * bill JSON in the watch folder under the data-storage path, or catch the POST the pool sends to a
 * local HttpListener. Sample builds one fixed order, and every copy of it shares an id, so all
 * bills land in the same file. The tests share static Settings.Default, PluginContext and that
 * folder, which is why the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using EvotorIikoPlugin.Common;
using EvotorIikoPlugin.Common.Extensions;
using EvotorIikoPlugin.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvotorIikoPlugin.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Every sample gets this id, so each bill of every test maps to the same file name and a
        /// later push writes over the earlier bill.
        /// </summary>
        private static readonly Guid OrderId = new Guid("00000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Computed at each use rather than stored, so it follows the current data-storage path and
        /// WatchDir setting.
        /// </summary>
        private static string Watch => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), Settings.Default.WatchDir);
        private static string BillFile => Path.Combine(Watch, $"order_{OrderId}.json");

        [Fact]
        public void OrderBecomesBillJson()
        {
            // Drops the in-memory setting changes earlier tests made, such as Payments or
            // Endpoint, before the bill is built.
            Settings.Default.Reload();
            var order = new Contracts.Order();
            order.Bills.Add(Sample(new Order()).ToBill());

            // The expected text pins the conversion. The deleted Cake is absent. Borscht's
            // resultSum is 2 × 300 = 600 and its discount 1 − 540/600 = 0.1, giving
            // resultWDiscount 540. Sour cream has no Price set yet shows 60, its ResultSum for
            // amount 1. No onions, at 0, shows discount 1.0. The time follows the yyyy-MM-dd
            // HH:mm:ss form.
            Assert.Equal("{\"licenseKey\":\"\",\"bills\":[{\"waiter\":\"Anna\",\"time\":\"2026-12-11 12:30:05\",\"fullSum\":900.0," +
                "\"id\":\"00000000-0000-0000-0000-000000000001\",\"number\":1,\"discount\":0.0,\"dishes\":[" +
                "{\"productId\":\"00000000-0000-0000-0000-000000000002\",\"productName\":\"Borscht\",\"price\":300.0,\"amount\":2.0," +
                "\"resultSum\":600.0,\"discount\":0.1,\"resultWDiscount\":540.0,\"modifiers\":[" +
                "{\"productId\":\"00000000-0000-0000-0000-000000000003\",\"productName\":\"Sour cream\",\"price\":60.0,\"amount\":1.0," +
                "\"resultSum\":60.0,\"discount\":0.0,\"resultWDiscount\":60.0,\"modifiers\":[]}," +
                "{\"productId\":\"00000000-0000-0000-0000-000000000005\",\"productName\":\"No onions\",\"price\":0.0,\"amount\":1.0," +
                "\"resultSum\":0.0,\"discount\":1.0,\"resultWDiscount\":0.0,\"modifiers\":[]}]}," +
                "{\"productId\":\"00000000-0000-0000-0000-000000000004\",\"productName\":\"Tea\",\"price\":300.0,\"amount\":1.0," +
                "\"resultSum\":300.0,\"discount\":0.0,\"resultWDiscount\":300.0,\"modifiers\":[]}]}]}", order.ToJson());
        }

        [Fact]
        public void ServiceWatchesFolderAndStopsEmptyingIt()
        {
            // Starts with no watch folder, so the non-service run below can show that it creates
            // none.
            if (Directory.Exists(Watch))
                Directory.Delete(Watch, true);
            // With IsService false the plug-in neither subscribes to OrderChanged nor makes the
            // folder.
            using (Start(false))
            {
                Assert.False(PluginContext.Notifications.OrderChanged.HasObservers);
                Assert.False(Directory.Exists(Watch));
            }

            // Service mode subscribes and creates the watch folder; without it the write below
            // would throw DirectoryNotFoundException.
            var plugin = Start();
            Assert.True(PluginContext.Notifications.OrderChanged.HasObservers);
            // The plug-in never wrote this file, yet after Dispose the folder must hold no files
            // at all, this one included.
            File.WriteAllText(Path.Combine(Watch, "left.json"), "{}");
            plugin.Dispose();
            Assert.Empty(Directory.GetFiles(Watch));
        }

        [Fact]
        public void ValidTableOrderLandsAsBill()
        {
            using (Start())
            {
                var order = Sample(new Order());
                // Under the reloaded settings a New order is not valid, so no bill file may
                // appear; the Closed sample pushed next passes.
                order.Status = OrderStatus.New;
                Push(order);
                Assert.False(File.Exists(BillFile));

                Push(Sample(new Order()));
                Assert.Equal("Anna", (string)JObject.Parse(File.ReadAllText(BillFile))["bills"][0]["waiter"]);
            }
        }

        [Fact]
        public void ValidatorChecksListedStatesAndPaymentTypes()
        {
            Settings.Default.Reload();
            var order = Sample(new Order());
            Assert.True(OrderValidator.IsValidOrder(order));
            // Payments lists the allowed payment type names. The sample pays by Cash, so a list of
            // only Card rejects it, and adding Cash accepts it again.
            Settings.Default["Payments"] = new StringCollection { "Card" };
            Assert.False(OrderValidator.IsValidOrder(order));
            Settings.Default["Payments"] = new StringCollection { "Card", "Cash" };
            Assert.True(OrderValidator.IsValidOrder(order));
            // Bill is not among the reloaded order states, so the same order now fails.
            order.Status = OrderStatus.Bill;
            Assert.False(OrderValidator.IsValidOrder(order));
            // Empty lists accept any state and payment type: the Bill order paying 1 by Bonus
            // passes, though its ResultSum is 900.
            Settings.Default["OrderStates"] = new StringCollection();
            Settings.Default["Payments"] = new StringCollection();
            order.Payments = new List<IPaymentItem> { new PaymentItem { Sum = 1, Type = new PaymentType { Name = "Bonus" } } };
            Assert.True(OrderValidator.IsValidOrder(order));
        }

        [Fact]
        public void DeliveryOnItsWayWithCourierLandsWithCourierAsWaiter()
        {
            using (Start())
            {
                // Neither a Delivered order with a courier nor an OnWay one without a courier
                // yields a bill. Only OnWay with a courier does, and the courier's name then fills
                // waiter in place of Anna.
                var delivery = Sample(new DeliveryOrder { DeliveryStatus = DeliveryStatus.Delivered, Courier = new User { Name = "Viktor" } });
                Push(delivery);
                delivery.DeliveryStatus = DeliveryStatus.OnWay;
                delivery.Courier = null;
                Push(delivery);
                Assert.False(File.Exists(BillFile));

                delivery.Courier = new User { Name = "Viktor" };
                Push(delivery);
                Assert.Equal("Viktor", (string)JObject.Parse(File.ReadAllText(BillFile))["bills"][0]["waiter"]);
            }
        }

        [Fact]
        public void PoolPostsBillsAndFreesThemOnlyOnOk()
        {
            // Binding to port 0 lets the system pick a free port, which is released and then taken
            // by the HttpListener.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var endpoint = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(endpoint);
            listener.Start();
            using (listener)
            {
                using (Start())
                {
                    // Set after Start, so the test relies on the endpoint being read when a bill
                    // is posted, not when the plug-in starts.
                    Settings.Default["Endpoint"] = endpoint;
                    Push(Sample(new Order()));
                    var bill = File.ReadAllText(BillFile);
                    // The POSTed body is the bill file's text as it stands, and a 200 reply must
                    // get the file deleted within 5 seconds.
                    Assert.Equal(bill, Answer(listener, HttpStatusCode.OK));
                    Assert.True(SpinWait.SpinUntil(() => !File.Exists(BillFile), 5000));

                    Push(Sample(new Order()));
                    // The same sample gives the same bill. A 403 reply must leave the file in
                    // place, checked after a second so the pool has time to react.
                    Assert.Equal(bill, Answer(listener, HttpStatusCode.Forbidden));
                    Thread.Sleep(1000);
                    Assert.True(File.Exists(BillFile));
                }

                // Dispose has emptied the folder. A new file then draws no request within 1.5
                // seconds, showing the pool has stopped, and is removed so later tests start
                // without it.
                File.WriteAllText(BillFile, "{}");
                Assert.False(listener.GetContextAsync().Wait(1500));
                File.Delete(BillFile);
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for one request and checks that it is POST /receipts with an
        /// x-licence header equal to the LicenseKey setting. It then answers with the given status
        /// and returns the body, which is read before the response is closed.
        /// </summary>
        private static string Answer(HttpListener listener, HttpStatusCode status)
        {
            var context = listener.GetContextAsync();
            Assert.True(context.Wait(10000));
            var request = context.Result.Request;
            Assert.Equal("POST /receipts", request.HttpMethod + " " + request.Url.AbsolutePath);
            Assert.Equal(Settings.Default.LicenseKey, request.Headers["x-licence"]);
            using (var reader = new StreamReader(request.InputStream))
            {
                var body = reader.ReadToEnd();
                context.Result.Response.StatusCode = (int)status;
                context.Result.Response.Close();
                return body;
            }
        }

        /// <summary>
        /// Reloads settings so earlier tests' changes don't leak. It also installs a new
        /// OrderChanged subject, so HasObservers and each push reach only this plug-in and not one
        /// left subscribed by an earlier test.
        /// </summary>
        private static PluginMain Start(bool isService = true)
        {
            Settings.Default.Reload();
            Settings.Default["IsService"] = isService;
            PluginContext.Notifications.OrderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
            var plugin = new PluginMain();
            // the pool's first round, before the test writes: on Mono a write that meets a read leaves the file empty
            Thread.Sleep(100);
            return plugin;
        }

        private static void Push(IOrder order)
        {
            // Subject.OnNext calls subscribers on this thread, which is why tests check for the
            // bill file right after Push returns.
            PluginContext.Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        /// <summary>
        /// Fills in the fixed order the tests expect; the generic type lets a DeliveryOrder keep
        /// its own type and fields.
        /// </summary>
        private static T Sample<T>(T order) where T : Order
        {
            order.Id = OrderId;
            order.Number = 1;
            order.Status = OrderStatus.Closed;
            order.OpenTime = new DateTime(2026, 12, 11, 12, 30, 5);
            order.Waiter = new User { Name = "Anna" };
            order.ResultSum = 900;
            // Borscht at 2 × 300 = 600 is discounted to 540 and carries Sour cream at 60 and No
            // onions at 0. With Tea at 300 that gives 540 + 60 + 0 + 300 = 900, matching ResultSum
            // and the single Cash payment; the deleted Cake counts for nothing.
            order.Items = new List<IOrderItem>
            {
                new OrderProductItem
                {
                    Product = new Product { Id = new Guid("00000000-0000-0000-0000-000000000002"), Name = "Borscht" },
                    Amount = 2, Price = 300, ResultSum = 540,
                    AssignedModifiers = new List<IOrderModifierItem>
                    {
                        new OrderModifierItem { Product = new Product { Id = new Guid("00000000-0000-0000-0000-000000000003"), Name = "Sour cream" }, Amount = 1, ResultSum = 60 },
                        new OrderModifierItem { Product = new Product { Id = new Guid("00000000-0000-0000-0000-000000000005"), Name = "No onions" }, Amount = 1, ResultSum = 0 }
                    }
                },
                new OrderProductItem { Product = new Product { Id = new Guid("00000000-0000-0000-0000-000000000004"), Name = "Tea" }, Amount = 1, Price = 300, ResultSum = 300 },
                new OrderProductItem { Product = new Product { Name = "Cake" }, Amount = 1, Price = 250, ResultSum = 250, Deleted = true }
            };
            order.Payments = new List<IPaymentItem> { new PaymentItem { Sum = 900, Type = new PaymentType { Name = "Cash" } } };
            return order;
        }
    }
}
