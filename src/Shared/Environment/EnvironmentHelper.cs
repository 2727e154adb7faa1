using System.Collections;
using System.Runtime.InteropServices;
using Galvaza.Shared.Environment.Models;

namespace Galvaza.Shared.Environment;

/// <summary>
/// Reads facts about the machine the process runs on.
/// </summary>
public static class EnvironmentHelper
{
    public static SystemInfo SystemInfo => new(
        System.Environment.OSVersion.VersionString,
        RuntimeInformation.OSDescription,
        RuntimeInformation.OSArchitecture.ToString(),
        System.Environment.ProcessorCount);

    /// <summary>The machine's memory still free and the share of it in use, read by the runtime (on every OS) at a collection made for this call.</summary>
    public static MemoryInfo MemoryInfo
    {
        get
        {
            GC.Collect(0);
            GCMemoryInfo gc = GC.GetGCMemoryInfo();
            int load = gc.TotalAvailableMemoryBytes > 0 ? (int)Math.Round(gc.MemoryLoadBytes * 100.0 / gc.TotalAvailableMemoryBytes) : 0;
            return new MemoryInfo(gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes, load);
        }
    }

    /// <summary>The ready drives with a size, such as mounted file systems.</summary>
    public static IReadOnlyList<DriveStorageInfo> DriveInfo => System.IO.DriveInfo.GetDrives()
        .Where(d => d.IsReady && d.TotalSize > 0)
        .Select(d => new DriveStorageInfo(d.Name, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace))
        .ToList();

    public static Dictionary<string, string?> GetVariables() => System.Environment.GetEnvironmentVariables()
        .Cast<DictionaryEntry>()
        .ToDictionary(e => (string)e.Key, e => e.Value as string);
}
