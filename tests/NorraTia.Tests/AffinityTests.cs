using System.ComponentModel;
using System.Diagnostics;

namespace NorraTia.Tests;

/// <summary>
/// CPU-affinity rules and applying them. The rules file lives under LocalApplicationData, which
/// XDG_DATA_HOME moves (to a folder that exists, else the path is empty); CpuAffinityWatcher reads that path
/// once, on first use, so every test here points it at the same temp folder before touching the class.
/// </summary>
[Collection("Environment")]
public sealed class AffinityTests : IDisposable
{
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "norratia-affinity-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AffinityTests()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(DataHome, true);
    }

    [Fact]
    public void Saved_rules_load_back_from_the_profiles_file()
    {
        Assert.Empty(CpuAffinityWatcher.LoadProfiles());

        CpuAffinityWatcher.SaveProfiles(new List<AffinityProfile>
        {
            new() { ProcessName = "game", AffinityMask = 0b1100, Priority = "High" },
            new() { ProcessName = "encoder", AffinityMask = 1, Priority = "BelowNormal" },
        });

        Assert.True(File.Exists(Path.Combine(DataHome, "NorraTia", "CpuAffinityProfiles.json")));
        var rules = CpuAffinityWatcher.LoadProfiles();
        Assert.Equal(new[] { ("game", 0b1100L, "High"), ("encoder", 1L, "BelowNormal") },
                     rules.Select(r => (r.ProcessName, r.AffinityMask, r.Priority)));
    }

    [Fact]
    public void ApplyProfile_sets_the_cores_and_priority_of_a_running_process()
    {
        using var child = Process.Start("sleep", "30");
        try
        {
            CpuAffinityWatcher.ApplyProfile(child.Id, new AffinityProfile { ProcessName = "sleep", AffinityMask = 1, Priority = "BelowNormal" });

            child.Refresh();
            Assert.Equal((IntPtr)1, child.ProcessorAffinity);
            Assert.Equal(ProcessPriorityClass.BelowNormal, child.PriorityClass);
        }
        finally
        {
            child.Kill();
        }
    }

    [Fact]
    public void ApplyProfile_reports_a_process_that_is_gone_or_cannot_be_set()
    {
        // No such process: the view's catch must get to say so instead of reporting success.
        Assert.ThrowsAny<ArgumentException>(() =>
            CpuAffinityWatcher.ApplyProfile(int.MaxValue, new AffinityProfile { ProcessName = "gone", AffinityMask = 1 }));

        // Only a core this machine does not have: the system refuses the mask.
        using var child = Process.Start("sleep", "30");
        try
        {
            Assert.Throws<Win32Exception>(() =>
                CpuAffinityWatcher.ApplyProfile(child.Id, new AffinityProfile { ProcessName = "sleep", AffinityMask = 1L << 62 }));
        }
        finally
        {
            child.Kill();
        }
    }
}
