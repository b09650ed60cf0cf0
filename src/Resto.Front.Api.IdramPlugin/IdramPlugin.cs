/*
 * Plugin entry point: construction makes sure a local id is stored in settings, then registers
 * three payment processors. Each registration handle is kept in one list so Dispose can release
 * them all.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.IdramPlugin.Properties;

namespace Resto.Front.Api.IdramPlugin
{
    public sealed class IdramPlugin : IFrontPlugin
    {
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        public IdramPlugin()
        {
            PluginContext.Log.Info("Initializing IdramPlugin");
            // The server is asked only when no id is stored yet. A failed or empty reply is just
            // logged, and the payment systems are still registered with the id left unset.
            if (string.IsNullOrEmpty(Settings.Default.localId))
            {
                var serverId = Idram.GetServerId(out var error);
                if (serverId is { succeeded: true, value: { } })
                    Settings.Default.localId = serverId.value.localId;
                else
                    PluginContext.Log.Error("GetServerId failed: " + (error ?? serverId?.message));
            }
            subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new IdramPaymentProcessor()));
            subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new IdramCashLinkPaymentProcessor()));
            subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new IdramCashbackPaymentProcessor()));
        }

        public void Dispose()
        {
            subscriptions.ForEach(subscription => subscription.Dispose());
        }
    }
}
