/*
 * Names the request RalberelDevice is running; Idle means it will accept a new one.
 */
namespace LormeDor.Devices.Ralberel
{
    enum DeviceOperation
    {
        Idle,
        TestConnection,
        ShowServiceMenu,
        Payment,
        ReturnPayment,
        Reconciliation,
        CancelLast,
        TMSSession,
        Status
    }
}
