using System;
using WindowsPhone;

// Does the phone's part: starts the device with the app at its manifest's page, then passes the
// person's commands to it and prints the screen after each.
public static class Program
{
    public static void Main()
    {
        Device device = new Device();
        Console.WriteLine(device.Launch(() => new RenvaVel.App()));
        string line;
        while (!device.IsClosed && (line = Console.ReadLine()) != null)
        {
            Console.WriteLine(device.Run(line));
        }
    }
}
