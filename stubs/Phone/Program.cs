// The stand-in phone on this machine: it starts the app's launcher activity, prints the screen
// after each command and takes a user's touches and the world's changes as typed commands.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using StandIn;

Console.OutputEncoding = System.Text.Encoding.UTF8;
Phone.Reported += text => Console.WriteLine("  " + text);
Assembly.Load("ALBETOMKDroid");
var launcher = Phone.FindLauncher();
Console.WriteLine($"Stand-in phone; app data in {Xamarin.Essentials.FileSystem.AppDataDirectory}. Type 'help' for the commands.");
Phone.Launch(launcher);
Phone.Settle(1000);
Console.Write(Screen.Render());

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }
    Console.WriteLine("> " + line.Trim());
    if (words[0] == "quit")
    {
        break;
    }
    try
    {
        var message = Command(words, line.Trim());
        if (message != null)
        {
            Console.WriteLine(message);
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
    Phone.Settle();
    Console.Write(Screen.Render());
}
Phone.Close();

string Command(string[] words, string text)
{
    string Rest(int from) => string.Join(' ', text.Split(' ', from + 1, StringSplitOptions.RemoveEmptyEntries).Skip(from));
    bool On() => words[1] == "on";
    Scanner Device(string name) => Phone.Devices.Concat(Android.Hardware.Usb.UsbManager.Attached.Select(u => u.Scanner))
        .FirstOrDefault(d => d.Name == name || d.Address == name) ?? throw new ArgumentException("no device " + name);
    switch (words[0])
    {
        case "tap":
            return Screen.Tap(int.Parse(words[1])) ? null : "nothing there";
        case "pick":
            return Screen.Tap(int.Parse(words[1]), Rest(2)) ? null : "nothing there";
        case "answer":
            return Screen.Answer(Rest(1)) ? null : "no such button";
        case "back":
            Phone.Back();
            return null;
        case "wait":
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
            return null;
        case "bt":
            Phone.BluetoothOn = On();
            return null;
        case "location":
            Phone.LocationOn = On();
            return null;
        case "net":
            Phone.NetworkOn = On();
            return null;
        case "screen":
            Phone.ScreenOn = On();
            return null;
        case "scanner":
            // scanner NAME ADDRESS MACHINE-ID SERIAL FIRMWARE [le] [paired]
            Phone.Devices.Add(new Scanner(words[1], words[2], words[3], words[4], words[5])
            { IsLe = words.Contains("le"), IsPaired = words.Contains("paired") });
            return null;
        case "device":
            // device NAME ADDRESS [paired]: a Bluetooth device that is no scanner
            Phone.Devices.Add(new Scanner(words[1], words[2]) { IsPaired = words.Contains("paired") });
            return null;
        case "off":
            Device(Rest(1)).SwitchOff();
            return null;
        case "on":
            Device(Rest(1)).IsOn = true;
            return null;
        case "send":
            Device(words[1]).Send(Rest(2));
            return null;
        case "usb":
            if (words[1] == "attach")
            {
                // usb attach NAME MACHINE-ID SERIAL FIRMWARE [PRODUCT-ID], the product ID in hex
                var scanner = new Scanner(words[2], words[2], words[3], words[4], words[5]);
                return "attached " + (words.Length > 6 ? Phone.AttachUsb(scanner, Convert.ToInt32(words[6], 16)) : Phone.AttachUsb(scanner)).DeviceName;
            }
            Phone.DetachUsb(Android.Hardware.Usb.UsbManager.Attached.First(u => u.Scanner.Name == words[2] || u.DeviceName == words[2]));
            return null;
        case "restart":
            Phone.Close();
            Phone.Launch(launcher);
            Phone.Settle(1000);
            return null;
        case "help":
            return "tap N | pick N ITEM | answer TEXT | back | wait SECONDS | bt|location|net|screen on|off\n"
                + "scanner NAME ADDRESS MACHINE-ID SERIAL FIRMWARE [le] [paired] | device NAME ADDRESS [paired]\n"
                + "off NAME | on NAME | send NAME FRAME | usb attach NAME MACHINE-ID SERIAL FIRMWARE [PRODUCT-ID] | usb detach NAME\n"
                + "restart | quit";
        default:
            return "unknown command; type 'help'";
    }
}
