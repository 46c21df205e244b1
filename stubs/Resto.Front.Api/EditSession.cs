// Stand-in for the POS front (host program): an edit session that records changes until they are submitted.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    internal sealed class EditSession : IEditSession
    {
        /// <summary>The id of the order each change is for, and the change, to be applied to the order as it is at submit.</summary>
        internal List<(Guid OrderId, Action<Order> Apply)> Changes { get; } = new List<(Guid, Action<Order>)>();

        public bool HasChanges => Changes.Count > 0;

        private void Record(IOrder order, Action<Order> apply) => Changes.Add((order.Id, apply));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) => Record(order, o =>
        {
            int index = o.ExternalData.FindIndex(data => data.Key == key);
            if (index == -1)
                o.ExternalData.Add((key, value, isPublic));
            else
                o.ExternalData[index] = (key, value, isPublic);
        });

        public void DeleteOrderExternalData(string key, IOrder order) => Record(order, o => o.ExternalData.RemoveAll(data => data.Key == key));

        public void ChangeOrderExternalNumber(string externalNumber, IOrder order) => Record(order, o => o.ExternalNumber = externalNumber);

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order) => Record(order, o => ((DeliveryOrder)o).Comment = comment);

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items)
        {
            var deleted = items.Cast<OrderItem>().ToList();
            Record(order, o => deleted.ForEach(item =>
            {
                item.Deleted = true;
                item.Deletion = writeoffOptions.RemovalType?.Name + ": " + comment;
            }));
        }

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, OrderItemCourse course = default, decimal? price = null)
        {
            var item = new OrderProductItem { Product = product, Amount = amount, Price = price ?? ((Product)product).Price, Guest = (Guest)guest };
            Record(order, o => o.Items.Add(item));
            return item;
        }

        public void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item) =>
            Record(order, o => ((OrderItem)item).Comment = new CookingComment { Comment = comment });

        public void RenameOrderGuest(Guid guestId, string name, IOrder order) => Record(order, o => o.Guests.Single(guest => guest.Id == guestId).Name = name);

        public void SetOrderType(IOrderType orderType, IOrder order) => Record(order, o => o.OrderType = orderType);
    }
}
