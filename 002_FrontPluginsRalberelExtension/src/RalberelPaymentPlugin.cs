/*
 * Plug-in entry point. The constructor builds one RalberelDevice from Settings.Default, forwards
 * the device's log to the host log and tries to initialize it. It then registers a payment
 * processor, a cheque task processor and the menu buttons, all of which are handed the same
 * device. Each registration is kept as an IDisposable so that Dispose can undo it.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using LormeDor.Devices.Ralberel;
using LormeDor.Front.Plugins.RalberelPayment.Properties;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    public sealed class RalberelPaymentPlugin : IFrontPlugin
    {
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private RalberelDevice _device;

        public RalberelPaymentPlugin()
        {
            PluginContext.Log.Info("Loading Ralberel payment plugin");
            var settings = Settings.Default;
            _device = new RalberelDevice(settings.Port, settings.BaudRate, settings.Timeout, settings.TimeoutBetweenOperations, settings.FirstResponseTimeoutPerSecond);
            _device.GotLog += PluginContext.Log.Info;
            // A pin pad that is off or absent does not stop the load: the processors initialize again on UninitializedException.
            PluginContext.Log.Info($"Ralberel device on {settings.Port} initialized: {_device.Initialize()}");
            _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(new PaymentProcessor(ref _device)));
            _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor(ref _device)));
            _subscriptions.Add(new Buttons(ref _device));
        }

        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
            // The device is disposed only after every subscription is undone, so no processor or
            // button is still registered while the device closes.
            _device.Dispose();
            PluginContext.Log.Info("Ralberel payment plugin unloaded");
        }
    }
}
