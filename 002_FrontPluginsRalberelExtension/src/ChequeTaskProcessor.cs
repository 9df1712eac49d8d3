/*
 * Hooks into cash register cheque events and, before each Z report, runs a reconciliation on the
 * RalberelDevice given at construction while relaying its status messages to the progress bar. If
 * the device reports it is uninitialized, it is initialized and reconciliation is tried once more.
 * The outcome is always shown as a Success or Fail notification, and the other cheque hooks do
 * nothing.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using LormeDor.Devices.Ralberel;
using LormeDor.Devices.Ralberel.Exceptions;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    internal class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        private readonly RalberelDevice _device;

        public ChequeTaskProcessor(ref RalberelDevice device)
        {
            _device = device;
            PluginContext.Log.Info("ChequeTaskProcessor is initialized");
        }

        public bool IsPrimary { get => true; }

        /// <summary>
        /// Returning null gives this remoting object no lease expiry, so its proxy stays valid for
        /// the life of the application domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            PluginContext.Log.Info("BeforeZReport is initialized");
            bool reconciliationResult = false;
            string reconciliationStatus;
            try
            {
                // Subscribing inside the try keeps the handler attached through the retry below;
                // the finally removes it whichever path runs.
                _device.GotStatus += viewManager.ChangeProgressBarMessage;
                reconciliationResult = _device.MakeReconciliation();
            }
            catch (UninitializedException )
            {
                _device.Initialize();
                try
                {
                    reconciliationResult = _device.MakeReconciliation();
                }
                catch (Exception exc)
                {
                    PluginContext.Operations.AddErrorMessage(exc.Message, "Ralberel Plugin");
                    PluginContext.Log.Error(exc.Message, exc);
                }
            }
            catch (Exception exc)
            {
                PluginContext.Operations.AddErrorMessage(exc.Message, "Ralberel Plugin");
                PluginContext.Log.Error(exc.Message, exc);
            }
            finally
            {
                _device.GotStatus -= viewManager.ChangeProgressBarMessage;
            }
            // reconciliationResult stays false after any caught exception, so an error and a
            // failed reconciliation both show as Fail.
            reconciliationStatus = reconciliationResult ? "Success" : "Fail";
            PluginContext.Operations.AddNotificationMessage("Reconciliation result: " + reconciliationStatus, "Ralberel Plugin");
            PluginContext.Log.Info("Reconciliation result: " + reconciliationStatus);
        }
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Returns null rather than a result object and makes no changes to the cheque.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            return null;
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }
    }
}
