// Stand-in for iikoFront, the POS that loads the Idram plug-in: it sets PluginContext, starts the plug-in
// and lets a cashier drive its payment systems by typed commands; its dialogs ask on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.IdramPlugin;
using Resto.Front.Api.UI;
using Resto.Front.Api.UI.Dialogs;

namespace FrontHost
{
    public class Front : IOperationService, IViewManager, ILog
    {
        private readonly TextWriter output;
        private TextReader input;
        private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();

        public Front(TextWriter output)
        {
            this.output = output;
        }

        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Order Order { get; private set; }
        public IFrontPlugin Plugin { get; private set; }

        public static void Main()
        {
            var front = new Front(Console.Out);
            front.Start();
            Console.WriteLine("Commands: order SUM, add KEY, pay, return, refund KEY SUM");
            front.Run(Console.In);
            front.Plugin.Dispose();
        }

        public void Start()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            Plugin = new IdramPlugin();
        }

        public void Run(TextReader input)
        {
            this.input = input;
            for (string line; (line = input.ReadLine()) != null;)
            {
                try
                {
                    Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    output.WriteLine(e.Message);
                }
                Print();
            }
        }

        private void Execute(string[] words)
        {
            if (words.Length == 0)
                return;
            if (words[0] == "order")
            {
                Order = new Order { ResultSum = decimal.Parse(words[1], CultureInfo.InvariantCulture) };
                orders[Order.Id] = Order;
                return;
            }
            if (words[0] == "refund")
            {
                var type = FindType(words[1]);
                type.Processor.ReturnPaymentWithoutOrder(decimal.Parse(words[2], CultureInfo.InvariantCulture), null,
                    type.Id, null, null, null, this);
                return;
            }
            if (Order == null)
                throw new InvalidOperationException("Open an order first: order SUM");
            if (words[0] == "add")
                Add(FindType(words[1]));
            else if (words[0] == "pay")
                Pay();
            else if (words[0] == "return")
            {
                foreach (var item in Order.Items.Where(item => item.IsPaid))
                {
                    item.Type.Processor.ReturnPayment(item.Sum, Order.Id, item.Type.Id, item.TransactionId, null, null,
                        null, this, item.Context);
                    item.IsPaid = false;
                }
            }
            else
                throw new InvalidOperationException("Unknown command " + words[0]);
        }

        private PaymentType FindType(string key)
        {
            return PaymentTypes.FirstOrDefault(type => type.Processor.PaymentSystemKey == key)
                   ?? throw new InvalidOperationException("Unknown payment system " + key);
        }

        private void Add(PaymentType type)
        {
            var context = new PaymentDataContext();
            type.Processor.CollectData(Order.Id, type.Id, null, null, this, context);
            var session = CreateEditSession();
            var item = (PaymentItem)session.AddPaymentItem(Order.ResultSum - Order.Items.Sum(i => i.Sum), null, type, Order);
            item.Context = context;
            SubmitChanges(AuthenticateByPin(""), session);
            type.Processor.OnPaymentAdded(Order, item, null, this, null, this, context);
        }

        private void Pay()
        {
            var paid = new List<PaymentItem>();
            try
            {
                foreach (var item in Order.Items.Where(item => !item.IsPaid).ToList())
                {
                    item.Type.Processor.Pay(item.Sum, Order, item, item.TransactionId, null, null, this, null, this,
                        item.Context);
                    item.IsPaid = true;
                    paid.Add(item);
                }
            }
            catch
            {
                foreach (var item in paid)
                {
                    item.Type.Processor.EmergencyCancelPayment(item.Sum, Order.Id, item.Type.Id, item.TransactionId,
                        null, null, null, this, item.Context);
                    item.IsPaid = false;
                }
                throw;
            }
        }

        private void Print()
        {
            if (Order == null)
                return;
            output.WriteLine($"Order {Order.Id}, sum {Order.ResultSum}");
            foreach (var item in Order.Items)
                output.WriteLine($"  payment {item.Type.Name}: {item.Sum}{(item.IsPaid ? ", paid" : "")}");
            foreach (var data in Order.ExternalData)
                output.WriteLine($"  {data.Key} = {data.Value}");
        }

        private string Ask(string question)
        {
            output.WriteLine(question + ":");
            var answer = input.ReadLine();
            return string.IsNullOrEmpty(answer) ? null : answer;
        }

        public IOrder GetOrderById(Guid orderId) => orders[orderId];

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials)
        {
            ((Order)order).ExternalData[key] = value;
        }

        public void AddNotificationMessage(string message, string source) => output.WriteLine($"[{source}] {message}");

        public void AddErrorMessage(string message, string source) => output.WriteLine($"[{source}] error: {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            var type = new PaymentType { Processor = paymentProcessor };
            type.Unregister = () => PaymentTypes.Remove(type);
            PaymentTypes.Add(type);
            return type;
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            var answer = Ask(title);
            return answer == null ? null : new StringInputDialogResult { Result = answer };
        }

        public bool ShowRetryCancelPopup(string title, string message) => Ask(message + " (y/n)") == "y";

        public string ShowKeyboard(string title, string initialText, bool isMultiline) => Ask(title);

        public void Info(string message) => output.WriteLine("log: " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Error(string message) => output.WriteLine("log error: " + message);
    }
}
