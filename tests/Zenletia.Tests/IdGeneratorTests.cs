/*
 * Tests the id generators that IdGeneratorFactory.Instance hands out, and the typed reads of
 * Config. A static constructor installs in-memory settings once. They point both single-machine
 * factories' control folders at one fresh temp folder and add typed values for the Config test.
 * Generators made with false stop when their block of ids is used up. Generators made with true
 * keep producing unique ids across blocks and threads. Ids from different generators created with
 * the same arguments must never collide.
 */
using Microsoft.Extensions.Configuration;
using Zenletia.Common;
using Zenletia.Common.AST;

namespace Zenletia.Tests;

public class IdGeneratorTests
{
    /// <summary>
    /// Config.Settings can be set once per process: it points the id control files to a fresh
    /// folder and holds the values the Config test reads.
    /// </summary>
    static IdGeneratorTests()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            [typeof(SingleMachineIdGeneratorFactory).FullName + ".ControlFolder"] = folder,
            [typeof(SingleMachineUserIdGeneratorFactory).FullName + ".ControlFolder"] = folder,
            [typeof(IdGeneratorTests).FullName + ".Size"] = "42",
            [typeof(IdGeneratorTests).FullName + ".On"] = "true",
            [typeof(IdGeneratorTests).FullName + ".Name"] = "zen",
            [typeof(IdGeneratorTests).FullName + ".Bad"] = "x",
        }).Build();
        // The lock and null check let only the first assignment win; the Config test's values
        // depend on it.
        lock (typeof(Config))
            if (Config.Settings == null)
                Config.Settings = settings;
    }

    [Fact]
    public void NonRefreshableIdsDifferAcrossGenerators()
    {
        var a = IdGeneratorFactory.Instance.Create(1, 10, false);
        var b = IdGeneratorFactory.Instance.Create(1, 10, false);
        // Two generators with the same arguments still draw from separate ranges, so all four ids
        // differ.
        var ids = new[] { a.GetId(), a.GetId(), b.GetId(), b.GetId() };
        Assert.Equal(4, ids.Distinct().Count());
    }

    [Fact]
    public void NonRefreshableGeneratorStopsAtTheEndOfItsBlock()
    {
        var generator = IdGeneratorFactory.Instance.Create(2, 3, false);
        Assert.Equal(3, Enumerable.Range(0, 3).Select(_ => generator.GetId()).Distinct().Count());
        // The second argument sets the block size: after three ids a non-refreshable generator
        // throws.
        Assert.Throws<InvalidOperationException>(() => generator.GetId());
    }

    [Fact]
    public void OverlongControlFileIsReinitializedOnlyOnce()
    {
        // The folder is read back from Config, so the test writes into the same place the factory
        // uses.
        var folder = Config.Settings[typeof(SingleMachineUserIdGeneratorFactory).FullName + ".ControlFolder"];
        // The file names carry the first argument, 4, that the generators below are created with;
        // 20 zero bytes make the control files overlong.
        File.WriteAllBytes(Path.Combine(folder, "4.smid2"), new byte[20]);
        File.WriteAllBytes(Path.Combine(folder, "4.suid2"), new byte[20]);
        var a = IdGeneratorFactory.Instance.Create(4, 10, false);
        var b = IdGeneratorFactory.Instance.Create(4, 10, false);
        // Differing ids show that the second generator did not reinitialize the file again and
        // reuse the first one's range.
        Assert.NotEqual(a.GetId(), b.GetId());
    }

    [Fact]
    public void RefreshableIdsStayUniqueAcrossBlocksAndThreads()
    {
        var a = IdGeneratorFactory.Instance.Create(3, 7, true);
        var b = IdGeneratorFactory.Instance.Create(3, 7, true);
        var ids = new ulong[2000];
        // Small blocks of 7, shared across 2000 parallel calls, force many refreshes on both
        // generators at once.
        Parallel.For(0, ids.Length, i => ids[i] = (i % 2 == 0 ? a : b).GetId());
        Assert.Equal(ids.Length, ids.Distinct().Count());
    }

    [Fact]
    public void ConfigReadsTypedValuesOrDefaults()
    {
        Assert.Equal(42, Config.GetValue<IdGeneratorTests>("Size", 1));
        // "Bad" holds "x", which does not parse as int, so the default is returned.
        Assert.Equal(1, Config.GetValue<IdGeneratorTests>("Bad", 1));
        Assert.True(Config.GetValue<IdGeneratorTests>("On", false));
        Assert.Equal("zen", Config.GetValue<IdGeneratorTests>("Name", "none"));
        Assert.Equal("none", Config.GetValue<IdGeneratorTests>("Missing", "none"));
        // The overload that takes a parser reads the same key as a long.
        Assert.Equal(42L, Config.GetValue(typeof(IdGeneratorTests), "Size", 0L, long.TryParse));
    }
}
