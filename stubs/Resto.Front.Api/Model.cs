// Stand-in for the POS front (host program): the restaurant and the orders it holds in memory.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    /// <summary>Anything that is known by its name: groups, categories, types, users, sections.</summary>
    internal sealed class Named : IProductGroup, IProductCategory, IMarketingSource, IRemovalType, IPaymentType, IUser, IRestaurantSection, IDiscountType
    {
        public Named(string name, Named parent = null) { Name = name; Parent = parent; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Named Parent { get; }
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public IProductCategory Category { get; set; }
        public Named Group { get; set; }
        public decimal Price { get; set; }
    }

    internal sealed class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    /// <summary>This terminal: its settings, and the credentials its edits are submitted with.</summary>
    internal sealed class Terminal : IHostTerminalSettings, ICredentials
    {
        public bool IsMainTerminal { get; set; } = true;
    }

    internal sealed class Table : ITable
    {
        public IRestaurantSection RestaurantSection { get; set; }
    }

    internal sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    internal sealed class CookingComment : IOrderCookingItemComment
    {
        public string Comment { get; set; }
    }

    internal abstract class OrderItem : IOrderRootItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public IOrderCookingItemComment Comment { get; set; }
        public bool Deleted { get; set; }
        public string Deletion { get; set; }
        public Guest Guest { get; set; }
    }

    internal sealed class OrderProductItem : OrderItem, IOrderProductItem, IOrderProductItemStub { }

    /// <summary>A compound item, its product being the primary component's; the plugin tells it apart by this class name.</summary>
    internal sealed class OrderCompoundItem : OrderItem, IOrderCompoundItem, IOrderCompoundItemComponent
    {
        public IOrderCompoundItemComponent PrimaryComponent => this;
    }

    internal sealed class AppliedDiscount : IAppliedDiscountItem, IDiscount
    {
        public IDiscount Discount => this;
        public IDiscountType DiscountType { get; set; }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    internal class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public string OriginName { get; set; }
        public string ExternalNumber { get; set; }
        public List<ITable> Tables { get; private set; } = new List<ITable>();
        public List<Guest> Guests { get; private set; } = new List<Guest> { new Guest { Name = "Guest 1" } };
        public List<OrderItem> Items { get; private set; } = new List<OrderItem>();
        public List<AppliedDiscount> AppliedDiscounts { get; private set; } = new List<AppliedDiscount>();
        public List<PaymentItem> Payments { get; private set; } = new List<PaymentItem>();
        /// <summary>Key, value and whether the data is public, in the order they were added.</summary>
        public List<(string Key, string Value, bool IsPublic)> ExternalData { get; private set; } = new List<(string, string, bool)>();

        /// <summary>A copy of the order as it is now, as the host hands orders to a plugin: later edits do not change it.</summary>
        public Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Tables = new List<ITable>(Tables);
            copy.Guests = new List<Guest>(Guests);
            copy.Items = new List<OrderItem>(Items);
            copy.AppliedDiscounts = new List<AppliedDiscount>(AppliedDiscounts);
            copy.Payments = new List<PaymentItem>(Payments);
            copy.ExternalData = new List<(string, string, bool)>(ExternalData);
            return copy;
        }

        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<IAppliedDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    internal sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Comment { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
    }

    internal sealed class OrderEditScreen : IOrderEditScreen
    {
        public Order Order { get; set; }
    }

    internal sealed class AdditionalOperationsScreen : IAdditionalOperationsScreen { }
}
