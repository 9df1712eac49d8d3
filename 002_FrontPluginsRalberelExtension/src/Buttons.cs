/*
 * Adds a "Ralberel: Reconciliation" entry to the plugins menu that runs MakeReconciliation, and
 * listens to the device's GotNotify event, keeping the latest message. Each disposable returned by
 * the menu registration goes into _subscriptions, and Dispose releases them one at a time.
 */
using System;
using System.Collections.Generic;
using LormeDor.Devices.Ralberel;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Action = System.Action;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    internal partial class Buttons : IDisposable
    {
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly RalberelDevice _device;
        /// <summary>
        /// Static, so the last notification received by any Buttons instance overwrites it.
        /// </summary>
        private static string _notify;
        public Buttons(ref RalberelDevice device)
        {
            _device =device ;
            _device.GotNotify  += SetNotifyMessage;
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Ralberel: Reconciliation", MakeReconciliation));
        }

        private void SetNotifyMessage(string notify)
        {
            _notify = notify;
        }

        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                // Each disposal is wrapped on its own, so a failing subscription is logged and the
                // rest are still disposed.
                try
                {
                    PluginContext.Log.Info($"Trying to dispose {subscription.GetType()}");
                    subscription.Dispose();
                    PluginContext.Log.Info($"{subscription.GetType()} disposed");
                }
                catch (Exception exc)
                {
                    PluginContext.Log.Error($"Got error while disposing {subscription.GetType()}", exc);
                }
            }
        }
    }
}
