/*
 * Runs a pin-pad reconciliation from the plug-ins menu and tells the cashier how it went. If the
 * device reports that it is uninitialized, it is initialized and the reconciliation is tried once
 * more. Any other failure is shown as an error and logged, and the result stays false. The final
 * status is both shown as a notification and written to the log.
 */
using System;
using Resto.Front.Api;
using LormeDor.Devices.Ralberel.Exceptions;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    internal partial class Buttons
    {
        private void MakeReconciliation()
        {
            PluginContext.Log.Info("Reconciliation from the plugins menu");
            bool reconciliationResult = false;
            // Cleared first so that a note left from an earlier run is not appended to this run's
            // status.
            _notify = null;
            try
            {
                reconciliationResult = _device.MakeReconciliation();
            }
            catch (UninitializedException)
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
            // Example: a false result with _notify set to "X" gives "Reconciliation result: Fail,
            // X".
            var reconciliationStatus = "Reconciliation result: " + (reconciliationResult ? "Success" : "Fail");
            if (!string.IsNullOrEmpty(_notify))
            {
                reconciliationStatus += ", " + _notify;
            }
            PluginContext.Operations.AddNotificationMessage(reconciliationStatus, "Ralberel Plugin");
            PluginContext.Log.Info(reconciliationStatus);
        }
    }
}
