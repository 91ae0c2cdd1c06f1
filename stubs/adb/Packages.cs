// Stand-in for the headset's package manager (no headset can be had here): install, uninstall,
// pm, am and monkey on the stand-in headset's package list.
namespace AdbStub;

public static class Packages
{
    public static Result Install(Device device, List<string> args)
    {
        var result = new Result();
        var apk = args.LastOrDefault(a => !a.StartsWith('-'));
        if (apk == null || !File.Exists(apk))
            return result.Fail($"adb: failed to stat {apk}: No such file or directory");

        result.Out.Append("Performing Streamed Install\n");
        var info = Device.ReadApk(apk);
        if (info == null)
            return Failure(result, apk, "INSTALL_FAILED_INVALID_APK");

        var (package, label, versionName, versionCode, vr) = info.Value;
        var state = device.State;
        var existing = state.Packages.FirstOrDefault(p => p.PackageName == package);
        if (existing != null && !args.Contains("-r"))
            return Failure(result, apk, "INSTALL_FAILED_ALREADY_EXISTS");
        if (existing != null && existing.VersionCode > versionCode && !args.Contains("-d"))
            return Failure(result, apk, "INSTALL_FAILED_VERSION_DOWNGRADE");

        var stored = device.MapPath(device.ApkPath(package));
        Directory.CreateDirectory(Path.GetDirectoryName(stored));
        File.Copy(apk, stored, true);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        state.Packages.Remove(existing);
        state.Packages.Add(new AppPackage
        {
            PackageName = package,
            Label = label,
            VersionName = versionName,
            VersionCode = versionCode,
            Vr = vr,
            AppSize = new FileInfo(apk).Length,
            DataSize = existing?.DataSize ?? 0,
            FirstInstallTime = existing?.FirstInstallTime ?? now,
            LastUpdateTime = now
        });
        result.Out.Append("Success\n");
        return result;
    }

    private static Result Failure(Result result, string apk, string code) =>
        result.Fail($"adb: failed to install {apk}: Failure [{code}]");

    public static Result Uninstall(Device device, string package)
    {
        var result = new Result();
        var app = device.State.Packages.FirstOrDefault(p => p.PackageName == package);
        if (app == null || app.System)
        {
            result.Out.Append("Failure [DELETE_FAILED_INTERNAL_ERROR]\n");
            result.Code = 1;
            return result;
        }
        device.State.Packages.Remove(app);
        ForceStop(device, package);
        var folder = Path.GetDirectoryName(device.MapPath(device.ApkPath(package)));
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        var data = device.MapPath("/sdcard/Android/data/" + package);
        if (Directory.Exists(data))
            Directory.Delete(data, true);
        result.Out.Append("Success\n");
        return result;
    }

    public static void ForceStop(Device device, string package) =>
        device.State.Running.RemoveAll(p => p.Name == package || p.Name.StartsWith(package + ":"));

    /// <summary>pm list packages [-3], pm path, pm enable, pm disable-user.</summary>
    public static Result Pm(Device device, List<string> args)
    {
        var result = new Result();
        var state = device.State;
        var sub = args.ElementAtOrDefault(1);
        var package = args.LastOrDefault();
        var app = state.Packages.FirstOrDefault(p => p.PackageName == package);
        switch (sub)
        {
            case "list" when args.ElementAtOrDefault(2) == "packages":
                foreach (var p in state.Packages.Where(p => !args.Contains("-3") || !p.System))
                    result.Out.Append("package:").Append(p.PackageName).Append('\n');
                return result;
            case "path":
                if (app != null)
                    result.Out.Append("package:").Append(device.ApkPath(package, app.System)).Append('\n');
                else
                    result.Code = 1;
                return result;
            case "enable":
            case "disable-user":
                if (app == null)
                    return result.Fail($"Error: Unknown package: {package}");
                app.Enabled = sub == "enable";
                result.Out.Append($"Package {package} new state: {(app.Enabled ? "enabled" : "disabled-user")}\n");
                return result;
            default:
                return result.Fail($"pm: unknown command '{sub}'", 255);
        }
    }

    /// <summary>am force-stop and am start -n pkg/.Activity.</summary>
    public static Result Am(Device device, List<string> args)
    {
        var result = new Result();
        var sub = args.ElementAtOrDefault(1);
        if (sub == "force-stop")
        {
            ForceStop(device, args.LastOrDefault() ?? "");
            return result;
        }
        if (sub == "start")
        {
            var component = args.SkipWhile(a => a != "-n").Skip(1).FirstOrDefault() ?? "";
            var package = component.Split('/')[0];
            if (!Launch(device, package))
                return result.Fail($"Error: Activity class {{{component}}} does not exist.");
            result.Out.Append($"Starting: Intent {{ cmp={component} }}\n");
            return result;
        }
        return result.Fail($"am: unknown command '{sub}'", 255);
    }

    /// <summary>monkey -p pkg -c android.intent.category.LAUNCHER 1: starts the app.</summary>
    public static Result Monkey(Device device, List<string> args)
    {
        var result = new Result();
        var package = args.SkipWhile(a => a != "-p").Skip(1).FirstOrDefault() ?? "";
        var app = device.State.Packages.FirstOrDefault(p => p.PackageName == package);
        if (app == null || !app.Launchable || !Launch(device, package))
        {
            result.Out.Append("** No activities found to run, monkey aborted.\n");
            result.Code = 252;
            return result;
        }
        result.Out.Append("  bash arg: -p\n  bash arg: ").Append(package).Append("\nEvents injected: 1\n");
        return result;
    }

    private static bool Launch(Device device, string package)
    {
        var state = device.State;
        var app = state.Packages.FirstOrDefault(p => p.PackageName == package);
        if (app == null || !app.Enabled)
            return false;
        if (!state.Running.Any(p => p.Name == package))
            device.StartProcess("u0_a" + (100 + state.Packages.IndexOf(app)), package, app.Vr ? 600_000 : 150_000);
        return true;
    }
}
