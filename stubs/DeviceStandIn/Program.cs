// Runs the olfactometer stand-in (DeviceStandIn.cs) on loopback until "quit" or end of input.
// dotnet run --project stubs/DeviceStandIn [-- serial [seat count]]   (defaults EVO-0001, 2 seats)
using Stubs;

var serial = args.Length > 0 ? args[0] : "EVO-0001";
var seats = args.Length > 1 ? int.Parse(args[1]) : 2;

using var device = new DeviceStandIn(Enumerable.Repeat(serial, seats).ToArray());
device.Note += Console.WriteLine;
device.Start();
Console.WriteLine($"device stand-in: board 127.0.0.1:{DeviceStandIn.BoardPort}, {seats} seats with serial {serial} " +
                  $"on 127.0.0.2.. (discovery UDP {DeviceStandIn.DiscoverPort}, control TCP {DeviceStandIn.PanelPort})");
Console.WriteLine("commands: press <seat> <code> | pressure <value> | quit");

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    try
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["press", var seat, var code]:
                device.Press(int.Parse(seat), byte.Parse(code));
                break;
            case ["pressure", var value]:
                device.Pressure = int.Parse(value);
                break;
            default:
                Console.WriteLine("commands: press <seat> <code> | pressure <value> | quit");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException or KeyNotFoundException or IOException)
    {
        Console.WriteLine(e.Message);
    }
}
