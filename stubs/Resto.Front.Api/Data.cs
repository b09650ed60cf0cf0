// Stand-in for iikoFront's plug-in API (Resto.Front.Api): orders, payments, editing and the cashier's
// dialogs, as the Idram plug-in calls them. Declarations only; stubs/FrontHost implements them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI.Dialogs;

namespace Resto.Front.Api.Data.Common
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order);
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.UI.Dialogs
{
    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableNumericString { get; set; }
        public string TabTitleBarcode { get; set; }
        public string TabTitleNumericString { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        bool ShowRetryCancelPopup(string title, string message);
        string ShowKeyboard(string title, string initialText, bool isMultiline);
    }
}
