// Stand-in for the POS front (host program): loads the plugin, hands it the API and raises what a cashier does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// The in-memory front. Dialog answers are read from the input, prompts and log lines are
    /// written to the output, so the console and the tests drive the same class.
    /// </summary>
    public sealed partial class Front : IOperationService, INotificationService, IViewManager, ILog, ICashChequePrinting, IDisposable
    {
        private readonly string pluginPath;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly bool echo;
        private IFrontPlugin plugin;
        private bool shutdownRequested;

        private readonly Terminal terminal = new Terminal();
        private readonly List<Named> groups = new List<Named>();
        private readonly List<Named> marketingSources = new List<Named>();
        private readonly List<Named> removalTypes = new List<Named>();
        private readonly List<Product> products = new List<Product>();
        private readonly List<OrderType> orderTypes = new List<OrderType>();
        private readonly List<Order> orders = new List<Order>();
        private Named currentUser;
        private IScreen currentScreen;
        private readonly Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> buttons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        private readonly List<Func<Guid, CashCheque>> chequePrinting = new List<Func<Guid, CashCheque>>();
        private readonly Queue<Order> changedOrders = new Queue<Order>();

        private readonly Subject<IUser> currentUserChanged = new Subject<IUser>();
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> beforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> navigatingToPaymentScreen = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> beforeDoCheque = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();

        /// <param name="pluginPath">The plugin DLL; its settings are read from the file beside it named &lt;dll&gt;.config.</param>
        /// <param name="echo">Writes each input line to the output, for input that is not typed at a terminal.</param>
        public Front(string pluginPath, TextReader input, TextWriter output, bool echo)
        {
            this.pluginPath = Path.GetFullPath(pluginPath);
            this.input = input;
            this.output = output;
            this.echo = echo;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", this.pluginPath + ".config");
        }

        /// <summary>Runs one command a line until the input ends, then stops the plugin.</summary>
        public void Run()
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                if (echo)
                    output.WriteLine("> " + line);
                Execute(line);
            }
            Dispose();
        }

        /// <summary>Runs one command, then delivers the order changes it caused.</summary>
        public void Execute(string line)
        {
            try
            {
                Command(Split(line));
                Deliver();
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
            }
        }

        private void Start()
        {
            if (plugin != null)
                throw new InvalidOperationException("the plugin is already started");
            PluginContext.Set(this, this, this, () => shutdownRequested = true);
            var pluginType = Assembly.LoadFrom(pluginPath).GetTypes().Single(type => typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            try
            {
                plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private void Stop()
        {
            shutdownRequested = false;
            var stopping = plugin;
            plugin = null;
            stopping?.Dispose();
        }

        public void Dispose() => Stop();

        private void MarkChanged(Order order)
        {
            if (!changedOrders.Contains(order))
                changedOrders.Enqueue(order);
        }

        /// <summary>Raises OrderChanged (and DeliveryOrderChanged) for each changed order, after the action that changed it.</summary>
        private void Deliver()
        {
            while (changedOrders.Count > 0)
            {
                var order = changedOrders.Dequeue();
                orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order.Snapshot()));
                if (order is DeliveryOrder)
                    deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>((DeliveryOrder)order.Snapshot()));
            }
            if (shutdownRequested)
                Stop();
        }

        /// <summary>Raises a notification for an action; false when the plugin cancelled the action.</summary>
        private bool Raise(Subject<(IOrder, IUser, IOperationService, IViewManager)> notification, Order order, string action)
        {
            try
            {
                notification.OnNext((order.Snapshot(), currentUser, this, this));
                return true;
            }
            catch (OperationCanceledException e)
            {
                output.WriteLine($"{action} of order {order.Number} cancelled: {e.Message}");
                return false;
            }
        }

        // INotificationService
        public IObservable<IUser> CurrentUserChanged => currentUserChanged;
        public IObservable<IScreen> ScreenChanged => screenChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => deliveryOrderChanged;
        public IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeOrderBill => beforeOrderBill;
        public IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeDoCheque => beforeDoCheque;
        public ICashChequePrinting CashChequePrinting => this;

        public IDisposable Subscribe(Func<Guid, CashCheque> handler)
        {
            chequePrinting.Add(handler);
            return Disposable.Create(() => chequePrinting.Remove(handler));
        }

        // IOperationService
        public IHostTerminalSettings GetHostTerminalSettings() => terminal;
        public IReadOnlyList<IMarketingSource> GetMarketingSources() => marketingSources;
        public IReadOnlyList<IProduct> GetActiveProducts() => products;
        public IProductGroup TryGetParentByProduct(IProduct product) => ((Product)product).Group;
        public IProductGroup TryGetParentByProductGroup(IProductGroup productGroup) => ((Named)productGroup).Parent;
        public IReadOnlyList<IOrderType> GetOrderTypes() => orderTypes;
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => removalTypes;
        public IOrder TryGetOrderById(Guid orderId) => orders.FirstOrDefault(order => order.Id == orderId)?.Snapshot();
        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeClosed) =>
            orders.OfType<DeliveryOrder>().Where(order => includeClosed || order.Status != OrderStatus.Closed).Select(order => (DeliveryOrder)order.Snapshot()).ToList();
        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            orders.Single(o => o.Id == order.Id).ExternalData.Where(data => data.Key == key).Select(data => data.Value).FirstOrDefault();
        /// <summary>
        /// The timeout is ignored here, and the next method ignores it in the same way: the message
        /// is written to the output as one line at once, where the real front shows it on screen
        /// for that long.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => output.WriteLine($"[error message] {source}: {message}");
        public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => output.WriteLine($"[warning message] {source}: {message}");
        public IEditSession CreateEditSession() => new EditSession();
        public ICredentials GetDefaultCredentials() => terminal;

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            foreach (var change in ((EditSession)session).Changes)
            {
                var order = orders.Single(o => o.Id == change.OrderId);
                change.Apply(order);
                MarkChanged(order);
            }
        }

        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit)
        {
            if (!(currentScreen is OrderEditScreen screen))
                return false;
            edit((screen.Order.Snapshot(), this, this));
            return true;
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            buttons.Add(caption, callback);
            return Disposable.Create(() => buttons.Remove(caption));
        }

        // ILog
        public void Info(string message) => output.WriteLine("[INFO] " + message);
        public void Warn(string message) => output.WriteLine("[WARN] " + message);
        public void Error(string message) => output.WriteLine("[ERROR] " + message);
        public void Error(string message, Exception exception) => output.WriteLine($"[ERROR] {message}: {exception.Message}");

        // IViewManager: each dialog prints its prompt and takes the next input line as the answer; the end of input cancels.
        private string Ask(string prompt)
        {
            output.WriteLine(prompt);
            var answer = input.ReadLine();
            if (echo)
                output.WriteLine("< " + (answer ?? "(cancelled)"));
            return answer;
        }

        /// <summary>
        /// Only title and initialText are used; maxLength, isMultiline, isPassword and the other
        /// options are not applied, so the answer line comes back whole, where the real on-screen
        /// keyboard applies them.
        /// </summary>
        public string ShowKeyboard(string title, string initialText = "", bool isMultiline = false, int maxLength = int.MaxValue, bool capitalize = false, bool isPassword = false, string placeholder = null, string hint = null) =>
            Ask($"[keyboard] {title} (text: \"{initialText}\")");

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Normal, string hint = null)
        {
            var answer = Ask($"[chooser] {title}: " + string.Join(", ", items.Select((item, index) => $"{index} {item}")));
            return int.TryParse(answer, out int choice) && choice >= 0 && choice < items.Count ? choice : -1;
        }

        /// <summary>
        /// yesText and noText are ignored and only an answer of exactly "y" counts as yes; any
        /// other line, or the end of input, gives false, where the real popup shows two buttons
        /// with those texts.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null) =>
            Ask($"[yes/no] {title}: {message}") == "y";

        public void ShowOkPopup(string title, string message, string okText = null) => output.WriteLine($"[popup] {title}: {message}");

        public void ShowErrorPopup(string message, string title = null) => output.WriteLine($"[error popup] {message}");

        public IReadOnlyList<int> ShowQuantityChangerPopup(string title, string message, int minTotal, int maxTotal, IReadOnlyList<(string Name, int Step, int MinValue, int MaxValue)> items)
        {
            output.WriteLine($"[quantity] {title} {message}");
            var quantities = new List<int>();
            foreach (var item in items)
            {
                if (!int.TryParse(Ask($"  {item.Name} ({item.MinValue}..{item.MaxValue}):"), out int quantity))
                    return null;
                quantities.Add(Math.Clamp(quantity, item.MinValue, item.MaxValue));
            }
            return quantities;
        }

        public InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider)
        {
            var answer = Ask($"[input] {title}" + (enableCardSlider ? " (type or swipe: card <track 2>)" : ""));
            if (string.IsNullOrEmpty(answer))
                return null;
            if (enableCardSlider && answer.StartsWith("card "))
                return new CardInputDialogResult(answer.Substring(5));
            return new StringInputDialogResult(answer);
        }

        public InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            var answer = Ask($"[input] {title}: {message}");
            return string.IsNullOrEmpty(answer) ? null : new StringInputDialogResult(answer);
        }
    }
}
