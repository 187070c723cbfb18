using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brimeTor.Modern.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder for each test, so no
/// test reads or writes the user's real data. Tests run one at a time for this reason.
/// </summary>
public abstract class TempDataFolder : IDisposable
{
    protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "brimeTor-tests-" + Guid.NewGuid());

    protected TempDataFolder()
    {
        // GetFolderPath gives an empty path for a folder that does not exist.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public virtual void Dispose()
    {
        if (Directory.Exists(DataHome)) Directory.Delete(DataHome, true);
    }
}
