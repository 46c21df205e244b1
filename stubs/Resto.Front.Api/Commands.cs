// Stand-in for the POS front (host program): the console commands, each what a cashier or the back office does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.StandIn
{
    public sealed partial class Front
    {
        private void Command(List<string> args)
        {
            string Arg(int index) => index < args.Count ? args[index] : throw new ArgumentException($"'{args[0]}' needs more arguments");
            switch (args[0])
            {
                case "group":
                    groups.Add(new Named(Arg(1), args.Count > 2 ? Group(args[2]) : null));
                    break;
                case "product":
                    products.Add(new Product
                    {
                        Name = Arg(1),
                        Group = Arg(2) == "-" ? null : Group(args[2]),
                        Category = Arg(3) == "-" ? null : new Named(args[3]),
                        Price = Number(Arg(4))
                    });
                    break;
                case "ordertype":
                    orderTypes.Add(new OrderType { Name = Arg(1), OrderServiceType = Enum.Parse<OrderServiceTypes>(Arg(2)) });
                    break;
                case "removaltype":
                    removalTypes.Add(new Named(Arg(1)));
                    break;
                case "source":
                    marketingSources.Add(new Named(Arg(1)));
                    break;
                case "terminal":
                    terminal.IsMainTerminal = Arg(1) == "main";
                    break;
                case "start":
                    Start();
                    break;
                case "stop":
                    Stop();
                    break;
                case "login":
                    currentUser = new Named(Arg(1));
                    currentUserChanged.OnNext(currentUser);
                    break;
                case "table":
                    NewOrder(new Order { Number = int.Parse(Arg(1)), OrderType = args.Count > 3 ? Type(args[3]) : null, Tables = { new Table { RestaurantSection = new Named(Arg(2)) } } });
                    break;
                case "delivery":
                    var delivery = new DeliveryOrder { Number = int.Parse(Arg(1)), OrderType = Type(Arg(2)) };
                    var items = new List<string>();
                    foreach (var option in args.Skip(3))
                    {
                        if (option.StartsWith("origin="))
                            delivery.OriginName = option.Substring(7);
                        else if (option.StartsWith("comment="))
                            delivery.Comment = option.Substring(8);
                        else if (option.StartsWith("ext="))
                            delivery.ExternalNumber = option.Substring(4);
                        else
                            items.Add(option);
                    }
                    AddItems(delivery, items);
                    NewOrder(delivery);
                    break;
                case "add":
                    AddItems(Find(Arg(1)), args.Skip(2).ToList());
                    break;
                case "guest":
                    Edit(Arg(1), order => order.Guests.Add(new Guest { Name = Arg(2) }));
                    break;
                case "pay":
                    Edit(Arg(1), order => order.Payments.Add(new PaymentItem { Type = new Named(Arg(2)), Sum = Number(Arg(3)) }));
                    break;
                case "discount":
                    Edit(Arg(1), order => order.AppliedDiscounts.Add(new AppliedDiscount { DiscountType = new Named(Arg(2)) }));
                    break;
                case "removediscount":
                    Edit(Arg(1), order => order.AppliedDiscounts.RemoveAll(discount => discount.DiscountType.Name == Arg(2)));
                    break;
                case "comment":
                    Edit(Arg(1), order => ((DeliveryOrder)order).Comment = Arg(2));
                    break;
                case "ext":
                    Edit(Arg(1), order => order.ExternalNumber = Arg(2) == "-" ? null : args[2]);
                    break;
                case "status":
                    Edit(Arg(1), order => ((DeliveryOrder)order).DeliveryStatus = Enum.Parse<DeliveryStatus>(Arg(2)));
                    break;
                case "edit":
                    ChangeScreen(new OrderEditScreen { Order = Find(Arg(1)) });
                    break;
                case "menu":
                    ChangeScreen(new AdditionalOperationsScreen());
                    break;
                case "press":
                    if (!(currentScreen is OrderEditScreen screen) || !buttons.TryGetValue(Arg(1), out var button))
                        throw new InvalidOperationException($"there is no button \"{args[1]}\" on this screen");
                    button((screen.Order.Snapshot(), this, this));
                    break;
                case "bill":
                    Bill(Find(Arg(1)));
                    break;
                case "payment":
                    var toPay = Find(Arg(1));
                    if (Raise(navigatingToPaymentScreen, toPay, "Payment screen"))
                        output.WriteLine($"payment screen: order {toPay.Number}, to pay {Total(toPay)}");
                    break;
                case "cheque":
                    Cheque(Find(Arg(1)));
                    break;
                case "show":
                    Show(Find(Arg(1)));
                    break;
                default:
                    throw new ArgumentException($"unknown command '{args[0]}'");
            }
        }

        private Named Group(string name) => groups.Find(group => group.Name == name) ?? throw new ArgumentException($"no group \"{name}\"");
        private OrderType Type(string name) => orderTypes.Find(type => type.Name == name) ?? throw new ArgumentException($"no order type \"{name}\"");
        private Order Find(string number) => orders.Find(order => order.Number == int.Parse(number)) ?? throw new ArgumentException($"no order {number}");
        private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
        private static string Total(Order order) => order.Items.Where(item => !item.Deleted).Sum(item => item.Amount * item.Price).ToString("0.##");

        private void NewOrder(Order order)
        {
            if (orders.Any(existing => existing.Number == order.Number))
                throw new ArgumentException($"order {order.Number} exists already");
            orders.Add(order);
            MarkChanged(order);
        }

        private void Edit(string number, Action<Order> edit)
        {
            var order = Find(number);
            edit(order);
            MarkChanged(order);
        }

        /// <summary>Items: a product name, then optionally @price, #cooking comment and the word compound.</summary>
        private void AddItems(Order order, List<string> items)
        {
            foreach (var token in items)
            {
                OrderItem last = order.Items.LastOrDefault();
                if (token.StartsWith("@") && last != null)
                    last.Price = Number(token.Substring(1));
                else if (token.StartsWith("#") && last != null)
                    last.Comment = new CookingComment { Comment = token.Substring(1) };
                else if (token == "compound" && last != null)
                    order.Items[order.Items.Count - 1] = new OrderCompoundItem { Product = last.Product, Price = last.Price, Comment = last.Comment, Guest = last.Guest };
                else
                {
                    var product = products.Find(p => p.Name == token) ?? throw new ArgumentException($"no product \"{token}\"");
                    order.Items.Add(new OrderProductItem { Product = product, Price = product.Price, Guest = order.Guests[0] });
                }
            }
            MarkChanged(order);
        }

        private void ChangeScreen(IScreen screen)
        {
            currentScreen = screen;
            screenChanged.OnNext(screen);
        }

        private void Bill(Order order)
        {
            if (!Raise(beforeOrderBill, order, "Bill"))
                return;
            if (order.Status == OrderStatus.New)
                order.Status = OrderStatus.Bill;
            MarkChanged(order);
            output.WriteLine($"bill: order {order.Number}");
            PrintItemsAndTotal(order);
        }

        /// <summary>Prints the cheque with the text the plugin adds after it, then closes the order.</summary>
        private void Cheque(Order order)
        {
            if (!Raise(beforeDoCheque, order, "Cheque"))
                return;
            var additions = chequePrinting.ToList().Select(handler => handler(order.Id)).Where(cheque => cheque != null).ToList();
            output.WriteLine($"cheque: order {order.Number}");
            PrintItemsAndTotal(order);
            foreach (var payment in order.Payments)
                output.WriteLine($"  paid {payment.Type.Name} {payment.Sum}");
            foreach (var addition in additions.Where(cheque => cheque.AfterCheque != null))
                output.WriteLine("  " + addition.AfterCheque.Value);
            order.Status = OrderStatus.Closed;
            MarkChanged(order);
        }

        private void PrintItemsAndTotal(Order order)
        {
            foreach (var item in order.Items.Where(item => !item.Deleted))
                output.WriteLine($"  {item.Product.Name} x{item.Amount:0.##} {item.Amount * item.Price:0.##}");
            output.WriteLine($"  total {Total(order)}");
        }

        private void Show(Order order)
        {
            var text = new StringBuilder($"order {order.Number}: {order.Status}, type \"{order.OrderType?.Name}\"");
            if (order.Tables.Count > 0)
                text.Append($", table in \"{order.Tables[0].RestaurantSection.Name}\"");
            if (order is DeliveryOrder delivery)
                text.Append($", delivery {delivery.DeliveryStatus}, origin \"{delivery.OriginName}\"\n  comment \"{delivery.Comment}\"");
            text.Append($"\n  external number \"{order.ExternalNumber}\"");
            foreach (var guest in order.Guests)
                text.Append($"\n  guest \"{guest.Name}\"");
            foreach (var item in order.Items)
                text.Append($"\n  item \"{item.Product.Name}\"{(item is OrderCompoundItem ? " (compound)" : "")} x{item.Amount:0.##} price {item.Price:0.##}, guest \"{item.Guest?.Name}\"" +
                            (item.Comment != null ? $", comment \"{item.Comment.Comment}\"" : "") + (item.Deleted ? $", deleted ({item.Deletion})" : ""));
            foreach (var discount in order.AppliedDiscounts)
                text.Append($"\n  discount \"{discount.DiscountType.Name}\"");
            foreach (var payment in order.Payments)
                text.Append($"\n  payment \"{payment.Type.Name}\" {payment.Sum}");
            foreach (var data in order.ExternalData)
                text.Append($"\n  {(data.IsPublic ? "" : "private ")}data \"{data.Key}\" = \"{data.Value}\"");
            output.WriteLine(text);
        }

        /// <summary>Splits a command line into words; double quotes keep spaces inside a word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                        words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            if (inWord)
                words.Add(word.ToString());
            return words;
        }
    }
}
