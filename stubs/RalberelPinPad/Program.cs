// Stand-in for the Ralberel pin pad: `dotnet run --project stubs/RalberelPinPad -- PORT` answers the driver on PORT until stopped.
using RalberelPinPad;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: RalberelPinPad PORT");
    return 2;
}
using var pinPad = new PinPad(args[0]);
Console.WriteLine($"Ralberel pin pad stand-in on {args[0]}, Ctrl+C stops it");
pinPad.Run();
return 0;
