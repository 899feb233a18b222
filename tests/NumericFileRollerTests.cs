/*
 * Checks NumericFileRoller and FileInfoFilePathEqualityComparer against real files. Each test
 * builds a roller on a source named log.txt, writes content tagged with a version, calls Roll,
 * then reads the archives back by index from files named log.N.txt. The tests cover each option
 * combination for which versions survive and in what order, as well as the index and name queries.
 * Every test gets its own temporary folder, which Dispose deletes, so no test shares files with
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvteZa.FileRoller.Tests
{
  /// <summary>
  /// Each test works in a temporary folder of its own, removed afterwards.
  /// </summary>
  public class NumericFileRollerTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("roller").FullName;
    private string Source { get { return Path.Combine(dir, "log.txt"); } }
    /// <summary>
    /// Nothing creates this folder here; the tests expect the constructor that takes an archive
    /// path to create it.
    /// </summary>
    private string Arch { get { return Path.Combine(dir, "arch"); } }

    public void Dispose()
    {
      // The delete is recursive, so archive subfolders go too, and xUnit calls Dispose even when a
      // test fails.
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// Writes v1 to vN into the source and rolls after each write.
    /// </summary>
    private void RollTimes(NumericFileRoller roller, int times)
    {
      // Counting from 1 means that after N rolls the newest content is "vN".
      for (int i = 1; i <= times; i++)
      {
        File.WriteAllText(Source, "v" + i);
        roller.Roll();
      }
    }

    private string[] Contents(string folder, int count)
    {
      // Reads indexes 0 to count-1 in order. A missing file makes ReadAllText throw, so this also
      // checks that those indexes exist.
      return Enumerable.Range(0, count).Select(i => File.ReadAllText(Path.Combine(folder, "log." + i + ".txt"))).ToArray();
    }

    [Fact]
    public void AscendingRollMovesSourceIntoSourceFolder()
    {
      RollTimes(new NumericFileRoller(Source, 3, 0), 5);
      // Five rolls keeping three in ascending order drop v1 and v2, leaving the oldest survivor,
      // v3, at index 0.
      Assert.Equal(new[] { "v3", "v4", "v5" }, Contents(dir, 3));
      // With no archive folder given, archives land beside the source, and the moved source no
      // longer exists.
      Assert.Equal(new[] { "log.0.txt", "log.1.txt", "log.2.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void RollIntoGivenArchiveFolderCreatedByConstructor()
    {
      NumericFileRoller roller = new NumericFileRoller(Source, Arch, 3, 0);
      Assert.True(Directory.Exists(Arch));
      RollTimes(roller, 2);
      Assert.Equal(new[] { "v1", "v2" }, Contents(Arch, 2));
      Assert.False(File.Exists(Source));
    }

    [Fact]
    public void ReverseOrderPutsNewestAtIndexZero()
    {
      RollTimes(new NumericFileRoller(Source, Arch, 3, NumericFileRoller.Options.ReverseOrder), 5);
      Assert.Equal(new[] { "v5", "v4", "v3" }, Contents(Arch, 3));
      // Reverse order puts the newest version at index 0, shifting the older ones up: v5 is at 0,
      // v4 at 1 and v3 at 2.
      Assert.Equal(3, Directory.GetFiles(Arch).Length);
    }

    [Theory]
    [InlineData(NumericFileRoller.Options.KeepSourceFile, new[] { "v3", "v4", "v5" })]
    [InlineData(NumericFileRoller.Options.KeepSourceFile | NumericFileRoller.Options.ReverseOrder, new[] { "v5", "v4", "v3" })]
    public void KeepSourceFileCopiesSource(NumericFileRoller.Options options, string[] expected)
    {
      RollTimes(new NumericFileRoller(Source, Arch, 3, options), 5);
      Assert.Equal(expected, Contents(Arch, 3));
      Assert.Equal("v5", File.ReadAllText(Source));
    }

    [Fact]
    public void RollWithNothingToDoLeavesEverythingAsItWas()
    {
      // With no source file, Roll is expected to create nothing.
      new NumericFileRoller(Source, Arch, 3, 0).Roll();
      Assert.Empty(Directory.GetFiles(Arch));
      // With zero files to keep, the source is expected to stay where it is.
      RollTimes(new NumericFileRoller(Source, Arch, 0, 0), 1);
      Assert.Empty(Directory.GetFiles(Arch));
      Assert.Equal("v1", File.ReadAllText(Source));
    }

    [Fact]
    public void ArchiveQueries()
    {
      NumericFileRoller roller = new NumericFileRoller(Source, Arch, 3, 0);
      Assert.False(roller.HasArchiveFiles);
      // Assert.Throws needs the exact Exception type, not a subclass.
      Assert.Throws<Exception>(() => roller.GetCurrentIndex());
      RollTimes(roller, 2);
      Assert.True(roller.HasArchiveFiles);
      // The current index is the highest one: two ascending rolls give 0 and 1.
      Assert.Equal(1, roller.GetCurrentIndex());
      Assert.Equal(1, roller.GetFileIndex("log.1.txt"));
      Assert.Throws<Exception>(() => roller.GetFileIndex("log.txt"));
      // The index may have any number of digits, but the base name must match.
      Assert.True(roller.FileIsAnArchive("log.12.txt"));
      Assert.False(roller.FileIsAnArchive("other.1.txt"));
      Assert.Equal("log.7.txt", roller.GetFileNameWithIndex(7));
      Assert.Equal(Path.Combine(Arch, "log.7.txt"), roller.GetFilePathWithIndex(7));
    }

    [Theory]
    [InlineData((NumericFileRoller.Options)0, new[] { "a3", "a4", "new" })]
    [InlineData(NumericFileRoller.Options.ReverseOrder, new[] { "new", "a0", "a1" })]
    public void ArchivesBeyondNumFilesToKeepAreCutDownOldestFirst(NumericFileRoller.Options options, string[] expected)
    {
      // Five archives seeded against a keep count of three: ascending order keeps a3 and a4 and
      // adds "new" at index 2, while reverse order puts "new" at 0 followed by a0 and a1.
      NumericFileRoller roller = new NumericFileRoller(Source, Arch, 3, options);
      for (int i = 0; i < 5; i++)
      {
        File.WriteAllText(roller.GetFilePathWithIndex(i), "a" + i);
      }
      File.WriteAllText(Path.Combine(Arch, "log.0.txt.bak"), "other");
      File.WriteAllText(Path.Combine(Arch, "mylog.5.txt"), "other");
      File.WriteAllText(Source, "new");
      roller.Roll();
      Assert.Equal(expected, Contents(Arch, 3));
      // The five files are three archives plus two look-alikes, which are expected to be neither
      // counted nor deleted.
      Assert.Equal(5, Directory.GetFiles(Arch).Length);
      Assert.True(File.Exists(Path.Combine(Arch, "log.0.txt.bak")));
      Assert.True(File.Exists(Path.Combine(Arch, "mylog.5.txt")));
    }

    [Fact]
    public void SourceWithoutExtensionRollsInSequence()
    {
      NumericFileRoller roller = new NumericFileRoller(Path.Combine(dir, "log"), 3, NumericFileRoller.Options.KeepSourceFile);
      File.WriteAllText(Path.Combine(dir, "log"), "v");
      roller.Roll();
      roller.Roll();
      // Without an extension, archives are named log.N, and two rolls give indexes 0 and 1.
      Assert.Equal(1, roller.GetCurrentIndex());
      Assert.True(File.Exists(Path.Combine(dir, "log.1")));
    }

    [Fact]
    public void KeepingOneFileLeavesOnlyTheLatestCopy()
    {
      RollTimes(new NumericFileRoller(Source, Arch, 1, 0), 3);
      Assert.Equal(new[] { "v3" }, Contents(Arch, 1));
      Assert.Single(Directory.GetFiles(Arch));
    }

    [Fact]
    public void RenamedCopyKeepsLastWriteTime()
    {
      NumericFileRoller roller = new NumericFileRoller(Source, Arch, 2, NumericFileRoller.Options.ReverseOrder);
      DateTime written = new DateTime(2020, 1, 2, 3, 4, 5);
      File.WriteAllText(Source, "v1");
      // The second roll moves this copy from index 0 to index 1, and its last write time must
      // survive that move.
      File.SetLastWriteTime(Source, written);
      roller.Roll();
      RollTimes(roller, 1);
      Assert.Equal(written, File.GetLastWriteTime(roller.GetFilePathWithIndex(1)));
    }

    [Fact]
    public void ComparerMatchesFullPathsIgnoringCase()
    {
      FileInfoFilePathEqualityComparer comparer = new FileInfoFilePathEqualityComparer();
      FileInfo x = new FileInfo(Path.Combine(dir, "Logs", "App.LOG"));
      FileInfo y = new FileInfo(Path.Combine(dir, "logs", "app.log"));
      FileInfo other = new FileInfo(Path.Combine(dir, "logs", "app.log.1"));
      Assert.True(comparer.Equals(x, y));
      Assert.False(comparer.Equals(x, other));
      // Except and HashSet compare hash codes first, so these checks also require the hash to
      // ignore case.
      Assert.Empty(new[] { x }.Except(new[] { y }, comparer));
      HashSet<FileInfo> set = new HashSet<FileInfo>(new[] { x }, comparer);
      Assert.Contains(y, set);
      Assert.DoesNotContain(other, set);
    }
  }
}
