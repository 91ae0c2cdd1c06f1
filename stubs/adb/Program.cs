// Stand-in for Android's adb client, server and a Meta Quest headset together (none can be had
// here). It answers the commands in shared/ADB.md the way adb and a headset do, on the headset kept
// in Device.cs. For a real headset, Android's platform-tools adb.exe goes in its place.
using System.Text;

namespace AdbStub;

public class Result
{
    public StringBuilder Out { get; } = new();
    public StringBuilder Err { get; } = new();
    public int Code { get; set; }

    public Result Fail(string error, int code = 1)
    {
        Err.Append(error).Append('\n');
        Code = code;
        return this;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Result result;
        var device = new Device();
        using (var lockFile = Lock(device.Root))
        {
            result = Run(device, args.ToList());
            device.Save();
        }
        Console.Out.Write(result.Out.ToString());
        Console.Out.Flush();
        Console.Error.Write(result.Err.ToString());
        return result.Code;
    }

    private static FileStream Lock(string root)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return new FileStream(Path.Combine(root, "state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (i < 200)
            {
                Thread.Sleep(25);
            }
        }
    }

    private static Result Run(Device device, List<string> args)
    {
        var result = new Result();
        var state = device.State;
        string serial = null;
        if (args.Count >= 2 && args[0] == "-s")
        {
            serial = args[1];
            args = args.Skip(2).ToList();
        }
        if (args.Count == 0)
            return result.Fail("adb: usage: no command specified");

        var command = args[0];
        var rest = args.Skip(1).ToList();
        var attached = new List<string>();
        if (state.Plugged && !state.PoweredOff)
            attached.Add(state.Serial);
        if (state.WirelessConnected && !state.PoweredOff)
            attached.Add(state.WirelessSerial);

        switch (command)
        {
            case "devices":
                result.Out.Append("List of devices attached\n");
                foreach (var s in attached)
                    result.Out.Append(s).Append("\tdevice\n");
                result.Out.Append('\n');
                return result;
            case "connect":
                var target = rest.FirstOrDefault() ?? "";
                if (!target.Contains(':'))
                    target += ":5555";
                if (!state.TcpipEnabled || target != state.WirelessSerial)
                {
                    result.Out.Append($"failed to connect to '{target}': Connection refused\n");
                    result.Code = 1;
                    return result;
                }
                result.Out.Append(state.WirelessConnected ? $"already connected to {target}\n" : $"connected to {target}\n");
                state.WirelessConnected = true;
                return result;
            case "disconnect":
                state.WirelessConnected = false;
                result.Out.Append("disconnected everything\n");
                return result;
            case "start-server":
            case "kill-server":
                return result;
        }

        // Every other command talks to one device.
        if (attached.Count == 0)
            return result.Fail("adb: error: no devices/emulators found");
        if (serial == null && attached.Count > 1)
            return result.Fail("adb: error: more than one device/emulator");
        if (serial != null && !attached.Contains(serial))
            return result.Fail($"adb: error: device '{serial}' not found");

        switch (command)
        {
            case "shell":
                if (rest.Count == 0)
                    return result.Fail("adb: interactive shell is not supported here");
                return Shell.Run(device, string.Join(" ", rest));
            case "tcpip":
                state.TcpipEnabled = true;
                result.Out.Append($"restarting in TCP mode port: {rest.FirstOrDefault() ?? "5555"}\n");
                return result;
            case "reboot":
                return Shell.Run(device, "reboot");
            case "push":
                return Files.Push(device, rest);
            case "pull":
                return Files.Pull(device, rest);
            case "install":
                return Packages.Install(device, rest);
            case "uninstall":
                return Packages.Uninstall(device, rest.LastOrDefault() ?? "");
            default:
                return result.Fail($"adb: unknown command {command}");
        }
    }
}
