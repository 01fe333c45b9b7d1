// Stand-in for iikoFront's SDK (Resto.Front.Api), which no registry serves: only the types and
// members that the Talnomex plug-in calls, in the namespaces its files name. The host program
// (stubs/IikoFront) sets PluginContext to its own implementations.
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>A plug-in class that the host creates when its licence module is licensed.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        /// <summary>Adds a button to the order edit screen; disposing the result removes it.</summary>
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry = null);

        ITerminal GetHostTerminal();

        /// <summary>Puts a discount of the given type on the order; a sum makes it a sum discount.</summary>
        void AddDiscount(IOrder order, Guid discountTypeId, decimal? sum);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    /// <summary>The host's services, set by the host before it creates any plug-in.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module that must be licensed for the host to start the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        Guid LastChangedTerminalId { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message);

        /// <summary>Lets the user pick one of the items; returns its index, or -1 when cancelled.</summary>
        int ShowChooserPopup(string title, string[] items);

        /// <summary>Asks for a line of text (a barcode scanner may type it where enabled); null when cancelled.</summary>
        string ShowKeyboardPopup(string title, string prompt, bool enableBarcode);

        void ChangeProgressBarMessage(string message);
    }
}
