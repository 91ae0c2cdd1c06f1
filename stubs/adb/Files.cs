// Stand-in for adb's push and pull (no headset can be had here): copies between this machine and
// the stand-in headset's storage folder.
namespace AdbStub;

public static class Files
{
    public static Result Push(Device device, List<string> args)
    {
        var result = new Result();
        var paths = args.Where(a => !a.StartsWith('-')).ToList();
        if (paths.Count < 2)
            return result.Fail("adb: push requires an argument");
        var local = paths[0];
        var remote = paths[1];
        if (!File.Exists(local) && !Directory.Exists(local))
            return result.Fail($"adb: error: cannot stat '{local}': No such file or directory");

        var target = device.MapPath(remote);
        var name = Path.GetFileName(local.TrimEnd('/', '\\'));
        if (remote.EndsWith('/') || Directory.Exists(target))
            target = Path.Combine(target, name);
        int count = Copy(local, target);
        result.Out.Append($"{local}: {count} file{(count == 1 ? "" : "s")} pushed, 0 skipped.\n");
        return result;
    }

    public static Result Pull(Device device, List<string> args)
    {
        var result = new Result();
        var paths = args.Where(a => !a.StartsWith('-')).ToList();
        if (paths.Count < 1)
            return result.Fail("adb: pull requires an argument");
        var remote = paths[0];
        var source = device.MapPath(remote);
        if (!File.Exists(source) && !Directory.Exists(source))
            return result.Fail($"adb: error: failed to stat remote object '{remote}': No such file or directory");

        var local = paths.Count > 1 ? paths[1] : ".";
        if (Directory.Exists(local))
            local = Path.Combine(local, Path.GetFileName(source));
        int count = Copy(source, local);
        result.Out.Append($"{remote}: {count} file{(count == 1 ? "" : "s")} pulled, 0 skipped.\n");
        return result;
    }

    /// <summary>Copies a file, or a folder whole; gives the number of files copied.</summary>
    public static int Copy(string from, string to)
    {
        if (File.Exists(from))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to)));
            File.Copy(from, to, true);
            return 1;
        }
        Directory.CreateDirectory(to);
        int count = 0;
        foreach (var entry in Directory.EnumerateFileSystemEntries(from))
            count += Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
        return count;
    }
}
