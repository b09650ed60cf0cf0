// Stand-in for iikoFront's orders, payment items and edit sessions, kept in memory for FrontHost.
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace FrontHost
{
    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal ResultSum { get; set; }
        public List<PaymentItem> Items { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => Items;
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
    }

    public class PaymentType : IPaymentType, IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => Processor.PaymentSystemName;
        public IPaymentProcessor Processor { get; set; }
        public Action Unregister { get; set; }

        public void Dispose() => Unregister();
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public decimal Sum { get; set; }
        public bool IsPaid { get; set; }
        public Guid TransactionId { get; } = Guid.NewGuid();
        public PaymentDataContext Context { get; set; }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        private object data;

        public void SetRollbackData<T>(T data) => this.data = data;

        public T GetRollbackData<T>() => data is T value ? value : default;
    }

    public class Credentials : ICredentials
    {
    }

    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrderStub order)
        {
            var item = new PaymentItem { Type = (PaymentType)paymentType, Sum = sum };
            Changes.Add(() => ((Order)order).Items.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order)
        {
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);
        }

        public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order)
        {
            Changes.Add(() => ((Order)order).Items.Remove((PaymentItem)paymentItem));
        }
    }
}
