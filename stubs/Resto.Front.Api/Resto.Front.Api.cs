// Stand-in for Resto.Front.Api, iiko Front's plug-in API, which no registry serves: only what the plug-in calls,
// and what a host needs to drive it (a console log, OrderChanged to push events into, a data-storage folder,
// plain data classes for the orders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public interface IFrontPlugin
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public class ConsoleLog : ILog
    {
        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private static void Write(string level, string message) => Console.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, level, message);
    }

    public class Notifications
    {
        /// <summary>
        /// Unlike iiko Front, whose notification service only exposes this stream for plug-ins to
        /// subscribe to, this stub makes it a settable Subject. A host or test can swap in a fresh
        /// one and push events with OnNext, which calls each subscriber on the pushing thread.
        /// </summary>
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; set; } = new Subject<EntityChangedEventArgs<IOrder>>();
    }

    public class Integration
    {
        public string DataStorageDirectoryPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
    }

    public static class PluginContext
    {
        public static ILog Log { get; } = new ConsoleLog();
        public static Notifications Notifications { get; } = new Notifications();
        public static Integration Integration { get; } = new Integration();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Updated,
        Removed
    }

    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum DeliveryStatus
    {
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public interface IUser
    {
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentType
    {
        string Name { get; }
    }

    public interface IPaymentItem
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderModifierItem
    {
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        IUser Courier { get; }
    }
}

namespace Resto.Front.Api.Host
{
    public class User : IUser
    {
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class OrderProductItem : OrderModifierItem, IOrderProductItem
    {
        public bool Deleted { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public IUser Waiter { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; } = new List<IOrderItem>();
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public decimal ResultSum { get; set; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public IUser Courier { get; set; }
    }
}
