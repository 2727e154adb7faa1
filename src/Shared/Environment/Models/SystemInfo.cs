namespace Galvaza.Shared.Environment.Models;

public sealed record SystemInfo(string OSVersion, string OSDescription, string OSArchitecture, int ProcessorCount);

public sealed record MemoryInfo(long TotalAvailableMemoryBytes, int MemoryLoadPercentage);

public sealed record DriveStorageInfo(string Name, string DriveFormat, long TotalSizeBytes, long AvailableFreeSpaceBytes);
