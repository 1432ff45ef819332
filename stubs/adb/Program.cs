// Stand-in for adb and one attached Android device, so that the update tools run off Windows with
// no device. It answers only the calls the tools make. The device lives in the folder named by
// ADB_DEVICE_DIR (default ~/.android/device), kept between calls:
//   state      what is attached: device (the default), none, unauthorized or two
//   calls.log  each call's arguments, one line a call
//   the rest   the device's files, where push, cp and mv put them
using System;
using System.IO;
using System.Linq;

static class Program
{
    const int REBOOT_SECS = 3;
    static string deviceDir;

    static int Main(string[] args)
    {
        deviceDir = Environment.GetEnvironmentVariable("ADB_DEVICE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "device");
        Directory.CreateDirectory(deviceDir);
        File.AppendAllText(Path.Combine(deviceDir, "calls.log"), string.Join(" ", args) + "\n");

        string command = args.FirstOrDefault() ?? "";
        string serverFlag = Path.Combine(deviceDir, "server.running");
        if (command == "kill-server")
        {
            File.Delete(serverFlag);
            return 0;
        }
        if (!File.Exists(serverFlag))
        {
            Console.Error.WriteLine("* daemon not running; starting now at tcp:5037");
            Console.Error.WriteLine("* daemon started successfully");
            File.WriteAllText(serverFlag, "");
        }

        string state = Attached();
        if (command == "devices")
        {
            Console.WriteLine("List of devices attached");
            if (state == "device" || state == "unauthorized")
                Console.WriteLine("0123456789ABCDEF\t" + state);
            if (state == "two")
                Console.WriteLine("0123456789ABCDEF\tdevice\n0123456789ABCDEG\tdevice");
            Console.WriteLine();
            return 0;
        }
        if (state != "device")
            return Fail(state == "none" ? "adb: no devices/emulators found"
                : state == "unauthorized" ? "adb: device unauthorized." : "adb: more than one device/emulator");

        switch (command)
        {
            case "push":
                return Copy(args[1], OnDevice(args[2]), false);
            case "root":
                Console.WriteLine("restarting adbd as root");
                return 0;
            case "remount":
                Console.WriteLine("remount succeeded");
                return 0;
            case "reboot":
                File.WriteAllText(RebootFile, DateTime.UtcNow.AddSeconds(REBOOT_SECS).Ticks.ToString());
                return 0;
            case "shell":
                return Shell(args.Skip(1).ToArray());
        }
        return 0;
    }

    static int Shell(string[] cmd)
    {
        string last = cmd.Last();
        switch (cmd[0])
        {
            case "cp":
                return Copy(OnDevice(cmd[cmd.Length - 2]), OnDevice(last), false);
            case "mv":
                return Copy(OnDevice(cmd[cmd.Length - 2]), OnDevice(last), true);
            case "pm":
                if (cmd[1] == "install" && !File.Exists(OnDevice(last)))
                    return Fail($"Error: Unable to open file: {last}");
                Console.WriteLine("Success");
                return 0;
            case "cmd":
                if (cmd[2] == "install-existing")
                    Console.WriteLine($"Package {last} installed for user: 0");
                return 0;
        }
        return 0;
    }

    // What is attached now: a rebooting device is away until its time is up.
    static string Attached()
    {
        if (File.Exists(RebootFile))
        {
            if (DateTime.UtcNow.Ticks < long.Parse(File.ReadAllText(RebootFile)))
                return "none";
            File.Delete(RebootFile);
        }
        string stateFile = Path.Combine(deviceDir, "state");
        return File.Exists(stateFile) ? File.ReadAllText(stateFile).Trim() : "device";
    }

    static string RebootFile => Path.Combine(deviceDir, "rebooting");

    static string OnDevice(string path) => Path.Combine(deviceDir, path.TrimStart('/'));

    static int Copy(string from, string to, bool move)
    {
        if (!File.Exists(from) && !Directory.Exists(from))
            return Fail($"{from}: No such file or directory");
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        if (move)
            Directory.Move(from, to);
        else
            File.Copy(from, to, true);
        return 0;
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
