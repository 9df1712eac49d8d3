// The driver's example: `dotnet run --project 001_LormeDorDevicesRalberel/example -- PORT`
using LormeDor.Devices.Ralberel;

// Exits with code 2 unless exactly one argument, the port, is given.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example PORT");
    return 2;
}
using var device = new RalberelDevice(args[0], 115200, 30, 100, 5);
// Handlers are attached before Initialize so that events raised during it are printed too.
device.GotStatus += status => Console.WriteLine("status: " + status);
device.GotNotify += notify => Console.WriteLine("notify: " + notify);
try
{
    Console.WriteLine("Initialize returned " + device.Initialize());
    Console.WriteLine("TestConnection returned " + device.TestConnection());
}
catch (Exception e)
{
    Console.WriteLine(e.GetType().Name + ": " + e.Message);
}
return 0;
