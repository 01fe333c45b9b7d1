// A plain stand-in for iikoFront, the point-of-sale host that loads the Talnomex plug-in: a
// console program (run with Mono) with a log, the order edit screen's buttons, a host terminal,
// one order in memory with its discounts, order notifications, and popups answered from the
// input. It keeps iikoFront's licence check: a plug-in starts only where the module of its
// [PluginLicenseModuleId] is licensed, and this stand-in's licence service licenses none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace IikoFront
{
    /// <summary>Stand-in for iikoFront's licence service: no module is licensed on this host.</summary>
    public static class Licensing
    {
        public static bool IsLicensed(int moduleId)
        {
            return false;
        }
    }

    public sealed class FrontOrder : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Sum { get; set; }
        public Guid LastChangedTerminalId { get; set; }
        public List<(Guid DiscountTypeId, decimal? Sum)> Discounts { get; } = new List<(Guid, decimal?)>();

        /// <summary>The order's sum less its sum discounts.</summary>
        public decimal ResultSum
        {
            // The sum is clamped at 0, and a discount added with a null sum subtracts nothing
            // here. In iikoFront, a discount without a sum is still applied as its discount type
            // defines and lowers ResultSum.
            get { return Math.Max(0m, Sum - Discounts.Sum(d => d.Sum ?? 0m)); }
        }
    }

    public sealed class FrontHost : ILog, IOperationService, INotificationService, IViewManager, ITerminal
    {
        public static readonly Guid HostTerminalId = new Guid("5a1e0000-0000-4000-8000-00000000f001");

        private readonly object gate = new object();
        private readonly TextWriter output;
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly List<IFrontPlugin> plugins = new List<IFrontPlugin>();

        public FrontHost(TextReader input, TextWriter output)
        {
            Input = input;
            this.output = output;
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            NewOrder(1000m);
        }

        /// <summary>Where commands and the answers to popups are read from.</summary>
        public TextReader Input { get; set; }

        public List<(string Caption, Action<(IOrder order, IOperationService os, IViewManager vm)> Callback)> Buttons { get; }
            = new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();

        public FrontOrder Order { get; private set; }

        public Guid Id
        {
            get { return HostTerminalId; }
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged
        {
            get { return orderChanged; }
        }

        public void Info(string message) { Write("INFO  " + message); }
        public void Warn(string message) { Write("WARN  " + message); }
        public void Error(string message) { Write("ERROR " + message); }
        public void Error(string message, Exception exception) { Write("ERROR " + message + " " + exception); }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry = null)
        {
            var button = (caption, callback);
            lock (gate) Buttons.Add(button);
            return Disposable.Create(() => { lock (gate) Buttons.Remove(button); });
        }

        public ITerminal GetHostTerminal()
        {
            return this;
        }

        public void AddDiscount(IOrder order, Guid discountTypeId, decimal? sum)
        {
            var target = (FrontOrder)order;
            if (target.Status != OrderStatus.New) throw new InvalidOperationException("order " + target.Number + " is " + target.Status);
            target.Discounts.Add((discountTypeId, sum));
            Write("ORDER discount " + discountTypeId + (sum.HasValue ? " sum " + sum.Value.ToString(CultureInfo.InvariantCulture) : "") + " on order " + target.Number);
        }

        public void ShowOkPopup(string title, string message) { Write("POPUP [" + title + "] " + message); }
        public void ShowErrorPopup(string title, string message) { Write("ERROR POPUP [" + title + "] " + message); }
        public void ChangeProgressBarMessage(string message) { Write("PROGRESS " + message); }

        public bool ShowYesNoPopup(string title, string message)
        {
            string answer = Ask("YES/NO [" + title + "] " + message + " (y/n)");
            return answer != null && (answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) || answer.Trim().StartsWith("д", StringComparison.OrdinalIgnoreCase));
        }

        public int ShowChooserPopup(string title, string[] items)
        {
            string answer = Ask("CHOOSE [" + title + "] " + string.Join(" ", items.Select((item, i) => (i + 1) + ") " + item)));
            int number;
            return int.TryParse(answer, out number) && number >= 1 && number <= items.Length ? number - 1 : -1;
        }

        public string ShowKeyboardPopup(string title, string prompt, bool enableBarcode)
        {
            return Ask("INPUT [" + title + "] " + prompt + (enableBarcode ? " (scanner on)" : ""));
        }

        /// <summary>Loads the plug-in folder's DLLs and creates each IFrontPlugin class whose licence module is licensed.</summary>
        public void LoadPlugins(string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var module = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>();
                    if (module == null || !Licensing.IsLicensed(module.ModuleId))
                    {
                        Error("Plug-in " + type.FullName + " is not started: licence module " + (module == null ? "(none)" : module.ModuleId.ToString(CultureInfo.InvariantCulture)) + " is not licensed.");
                        continue;
                    }
                    plugins.Add((IFrontPlugin)Activator.CreateInstance(type));
                }
            }
        }

        public void Press(int index)
        {
            (string Caption, Action<(IOrder, IOperationService, IViewManager)> Callback) button;
            lock (gate) button = Buttons[index];
            button.Callback((Order, this, this));
        }

        public void NewOrder(decimal sum)
        {
            Order = new FrontOrder { Number = Order == null ? 1 : Order.Number + 1, Sum = sum, Status = OrderStatus.New, LastChangedTerminalId = HostTerminalId };
            Write("ORDER " + Describe(Order));
        }

        /// <summary>Closes (or deletes) the order as the given terminal, by default this one, and notifies the plug-ins.</summary>
        public void Finish(OrderStatus status, Guid? terminalId = null)
        {
            Order.Status = status;
            Order.LastChangedTerminalId = terminalId ?? HostTerminalId;
            Write("ORDER " + Describe(Order));
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(Order));
        }

        /// <summary>Reads commands until quit or the end of input, then disposes the plug-ins.</summary>
        public void Run()
        {
            Write("Commands: buttons | press N | order | close | delete | new SUM | quit");
            string line;
            while ((line = Input.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int number;
                decimal sum;
                try
                {
                    if (words.Length == 0) continue;
                    else if (words[0] == "buttons") lock (gate) for (int i = 0; i < Buttons.Count; i++) Write((i + 1) + ") " + Buttons[i].Caption);
                    else if (words[0] == "press" && words.Length == 2 && int.TryParse(words[1], out number)) Press(number - 1);
                    else if (words[0] == "order") Write("ORDER " + Describe(Order));
                    else if (words[0] == "close") Finish(OrderStatus.Closed);
                    else if (words[0] == "delete") Finish(OrderStatus.Deleted);
                    else if (words[0] == "new" && words.Length == 2 && decimal.TryParse(words[1], NumberStyles.Number, CultureInfo.InvariantCulture, out sum)) NewOrder(sum);
                    else Write("Unknown command: " + line);
                }
                catch (Exception ex)
                {
                    Write("ERROR " + ex.Message);
                }
            }

            foreach (IFrontPlugin plugin in plugins) plugin.Dispose();
            plugins.Clear();
        }

        private static string Describe(FrontOrder order)
        {
            return "#" + order.Number + " " + order.Status + " sum " + order.Sum.ToString(CultureInfo.InvariantCulture)
                + " result " + order.ResultSum.ToString(CultureInfo.InvariantCulture) + " discounts " + order.Discounts.Count;
        }

        private string Ask(string question)
        {
            Write(question);
            string answer = Input.ReadLine();
            Write("> " + answer);
            return answer;
        }

        private void Write(string line)
        {
            lock (gate) output.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: mono IikoFront.exe PLUGIN_FOLDER");
                return 2;
            }

            var host = new FrontHost(Console.In, Console.Out);
            host.LoadPlugins(args[0]);
            host.Run();
            return 0;
        }
    }
}
