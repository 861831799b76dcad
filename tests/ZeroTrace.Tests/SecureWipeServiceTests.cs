/*
 * xUnit tests that run SecureWipeService against real files in a fresh temporary directory created
 * per test-class instance and deleted recursively in Dispose. Each test builds files through
 * WriteFile, calls WipePathsAsync or WipeFreeSpaceAsync, then checks the file system and the
 * progress callback's reports. The tests cover progress percentages, in-place overwriting,
 * symbolic links, a locked file and cancellation.
 */
using System.Diagnostics;
using ZeroTrace.SecureDeletion;
using Xunit;

namespace ZeroTrace.Tests;

public sealed class SecureWipeServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zerotrace-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string WriteFile(string relativePath, byte[] content)
    {
        var path = Path.Combine(_root, relativePath);
        // Creating the parent folder first lets callers pass nested relative paths such as
        // folder/sub/b.txt.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task WipePaths_DeletesFilesAndFolderTreesAndReportsEachFile()
    {
        var file = WriteFile("single.txt", new byte[] { 1, 2, 3 });
        var nested = WriteFile(Path.Combine("folder", "a.txt"), new byte[70_000]);
        var deep = WriteFile(Path.Combine("folder", "sub", "b.txt"), new byte[] { 4 });
        // The read-only attribute checks that the wipe still removes files the process cannot
        // normally write.
        File.SetAttributes(deep, FileAttributes.ReadOnly);
        var folder = Path.Combine(_root, "folder");
        var reports = new List<(int, string)>();

        // The missing path is expected to be skipped, so only the three real files count toward
        // the percentages.
        await SecureWipeService.WipePathsAsync(
            new List<string> { Path.Combine(_root, "missing.txt"), folder, file },
            WipeMethod.Fast,
            (percent, path) => reports.Add((percent, path)));

        // With three files, progress after each is 1/3, 2/3 and 3/3 of 100, truncated to 33, 66
        // and 100; folder contents come first because the folder precedes the file in the input
        // list.
        Assert.Equal(new[] { (33, nested), (66, deep), (100, file) }, reports);
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Theory]
    [InlineData(WipeMethod.Fast, false)]
    [InlineData(WipeMethod.TwoPass, true)]
    [InlineData(WipeMethod.DoD, true)]
    public async Task WipePaths_OverwritesTheDataInPlaceBeforeDeleting(WipeMethod method, bool endsRandom)
    {
        var original = new byte[100_000];
        Array.Fill(original, (byte)0xAB);
        var file = WriteFile("secret.bin", original);
        // The hard link shares the file's blocks, so it keeps what the last pass wrote.
        var link = Path.Combine(_root, "link.bin");
        // The ln process only exists on Unix-like systems, so this test depends on that
        // environment.
        using (var ln = Process.Start("ln", new[] { file, link }))
        {
            ln.WaitForExit();
            Assert.Equal(0, ln.ExitCode);
        }

        await SecureWipeService.WipePathsAsync(new List<string> { file }, method, (_, _) => { });

        Assert.False(File.Exists(file));
        var left = File.ReadAllBytes(link);
        Assert.Equal(original.Length, left.Length);
        if (endsRandom)
        {
            // Random bytes across 100,000 positions almost surely cover far more than 200 of the
            // 256 values, while a fixed fill pattern covers very few.
            Assert.True(left.Distinct().Count() > 200, "the last pass should write random data");
        }
        else
        {
            // The Fast method is expected to leave all zeros.
            Assert.All(left, b => Assert.Equal(0, b));
        }
    }

    [Fact]
    public async Task WipePaths_DeletesLinksInAFolderButNotWhatTheyPointTo()
    {
        var outsideFile = WriteFile(Path.Combine("outside", "keep.txt"), new byte[] { 7 });
        var folder = Path.Combine(_root, "folder");
        Directory.CreateDirectory(folder);
        Directory.CreateSymbolicLink(Path.Combine(folder, "dirlink"), Path.Combine(_root, "outside"));
        File.CreateSymbolicLink(Path.Combine(folder, "filelink.txt"), outsideFile);

        await SecureWipeService.WipePathsAsync(new List<string> { folder }, WipeMethod.Fast, (_, _) => { });

        Assert.False(Directory.Exists(folder));
        // The link target must keep its single byte, showing links are removed without following
        // them.
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(outsideFile));
    }

    [Fact]
    public async Task WipePaths_ThrowsWhenAFileCannotBeOverwritten()
    {
        var file = WriteFile("locked.txt", new byte[] { 5 });

        // FileShare.None keeps other opens from succeeding while this handle is held, so the wipe
        // fails with IOException.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() =>
                SecureWipeService.WipePathsAsync(new List<string> { file }, WipeMethod.Fast, (_, _) => { }));
        }

        // The content is read after the handle is released and must still be unchanged.
        Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task WipePaths_StopsWhenCancelled()
    {
        var first = WriteFile("first.txt", new byte[] { 1 });
        var second = WriteFile("second.txt", new byte[] { 2 });
        using var cts = new CancellationTokenSource();

        // The progress callback cancels after the first file, so the second must never be touched.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SecureWipeService.WipePathsAsync(
            new List<string> { first, second }, WipeMethod.Fast, (_, _) => cts.Cancel(), cts.Token));

        Assert.False(File.Exists(first));
        Assert.True(File.Exists(second));
    }

    [Fact]
    public async Task WipeFreeSpace_ReportsThePassAndCleansUpWhenCancelled()
    {
        using var cts = new CancellationTokenSource();
        var reports = new List<string>();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SecureWipeService.WipeFreeSpaceAsync(
            _root,
            WipeMethod.DoD,
            (_, status) => { reports.Add(status); cts.Cancel(); },
            cts.Token));

        // The callback cancels on its first status, so only the first of the three DoD passes is
        // reported and the temporary folder must be removed afterwards.
        Assert.Equal(new[] { "Pass 1/3" }, reports);
        Assert.False(Directory.Exists(Path.Combine(_root, ".zerotrace_temp")));
    }
}
