// Stand-in for the POS front's plugin API (Resto.Front.Api): the data the host hands to a plugin.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductGroup
    {
        string Name { get; }
    }

    public interface IProductCategory
    {
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        IProductCategory Category { get; }
    }

    public interface IProductSize { }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IMarketingSource
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IOrderType
    {
        string Name { get; }
        Orders.OrderServiceTypes OrderServiceType { get; }
    }

    public interface IRestaurantSection
    {
        string Name { get; }
    }

    public interface ITable
    {
        IRestaurantSection RestaurantSection { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed }

    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }

    public enum DeliveryStatus { New, OnWay, Delivered, Closed, Cancelled }

    /// <summary>The course of an item; the plugin passes -1 for none.</summary>
    public enum OrderItemCourse { }

    /// <summary>
    /// Only a few order members are declared here; the API's IOrder has many more, such as the
    /// order's sums.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        string ExternalNumber { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string Comment { get; }
        DeliveryStatus DeliveryStatus { get; }
    }

    public interface IOrderGuestItem
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        bool Deleted { get; }
    }

    public interface IOrderCookingItemComment
    {
        string Comment { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        IOrderCookingItemComment Comment { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
    }

    public interface IDiscountType
    {
        string Name { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscount Discount { get; }
    }

    public interface IRemovalType
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IOrderEditScreen : IScreen { }

    public interface IAdditionalOperationsScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>Text a plugin adds to a cash cheque; AfterCheque is printed below it.</summary>
    public sealed class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}
