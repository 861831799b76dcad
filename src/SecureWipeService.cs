/*
 * Overwrites and deletes single files, whole folder trees and a drive's free space. WipePathsAsync
 * first counts every file to get the progress total. It then wipes single files directly and hands
 * folders to WipeDirectoryAsync, which recurses and passes a running processed count back up. Both
 * paths end in WipeFileAsync, which applies one, two or three overwrite passes through the two
 * overwrite helpers and then deletes the file. WipeFreeSpaceAsync instead fills a temporary folder
 * on the drive with filler files until space runs out, deletes them after each pass, and removes
 * the folder at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZeroTrace.SecureDeletion;

/// <summary>
/// Selects the number of passes and their byte patterns, both per file in WipeFileAsync and per
/// pass in WipeFreeSpaceAsync.
/// </summary>
public enum WipeMethod
{
    Fast,       // 1 pass (0x00)
    TwoPass,    // 2 passes (0x00, random)
    DoD         // 3 passes (0x00, 0xFF, random)
}

public static class SecureWipeService
{
    /// <summary>
    /// Size of every write chunk and of each FileStream buffer; the last chunk of a file or filler
    /// file is usually shorter.
    /// </summary>
    private const int BufferSize = 64 * 1024; // 64KB

    /// <summary>
    /// Paths that are neither an existing file nor an existing folder are skipped without notice.
    /// The percent is processed files over the total, so 3 of 8 gives 37.
    /// </summary>
    public static async Task WipePathsAsync(List<string> paths, WipeMethod method, Action<int, string> progressCallback, CancellationToken ct = default)
    {
        // Counted once up front, so files added or removed during the wipe make the percentage
        // drift from this total.
        int totalFiles = CountFiles(paths);
        int filesProcessed = 0;

        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();

            if (File.Exists(path))
            {
                // The lambda runs only after a file's passes succeed, so a file whose wipe fails
                // is not counted.
                await WipeFileAsync(path, method, ct, file => 
                {
                    filesProcessed++;
                    int percent = (int)((double)filesProcessed / totalFiles * 100);
                    progressCallback(percent, file);
                });
            }
            else if (Directory.Exists(path))
            {
                // The folder walk receives the running count and returns the updated one, so later
                // paths continue from it.
                filesProcessed = await WipeDirectoryAsync(path, method, filesProcessed, totalFiles, progressCallback, ct);
            }
        }
    }

    /// <summary>
    /// The folder is created on the target drive itself, so the filler files use up that drive's
    /// free space.
    /// </summary>
    public static async Task WipeFreeSpaceAsync(string drivePath, WipeMethod method, Action<int, string> progressCallback, CancellationToken ct = default)
    {
        string tempDir = Path.Combine(drivePath, ".zerotrace_temp");
        Directory.CreateDirectory(tempDir);

        try
        {
            var drive = new DriveInfo(drivePath);
            long availableBytes = drive.AvailableFreeSpace;
            
            // Total bytes to write = available bytes * passes
            long totalToWrite = availableBytes;
            long totalWritten = 0;
            int fileIndex = 0;
            
            int passes = method switch
            {
                WipeMethod.Fast => 1,
                WipeMethod.TwoPass => 2,
                WipeMethod.DoD => 3,
                _ => 1
            };
            
            // For example, 2 GB free with DoD gives 6 GB to write, which is the denominator for
            // progress.
            totalToWrite *= passes;

            for (int pass = 0; pass < passes; pass++)
            {
                ct.ThrowIfCancellationRequested();
                
                // Pass 0 always uses zeros, and pass 1 of DoD uses 0xFF. The last pass of TwoPass
                // or DoD writes random data instead, so the fill byte goes unused there.
                byte fillByte = pass switch
                {
                    0 => 0x00,
                    1 when method == WipeMethod.DoD => 0xFF,
                    _ => 0x00
                };

                // The last pass writes random data, except for the single-pass method.
                bool useRandom = (pass == passes - 1 && method != WipeMethod.Fast);

                // Each iteration creates one filler file with a new index, so names never collide
                // within a pass. The loop ends when the drive has no room left or an IOException
                // escapes a write.
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    string tempFile = Path.Combine(tempDir, $"wipe_{pass}_{fileIndex++}.tmp");
                    try
                    {
                        // Leave 1MB free to avoid filesystem instability
                        long allocSize = Math.Min(512L * 1024 * 1024, drive.AvailableFreeSpace - (1024 * 1024));
                        // Each filler file is capped at 512 MB and stays 1 MB short of the current
                        // free space. With 100 MB free it gets 99 MB, and with 800 MB free it gets
                        // 512 MB. At 1 MB free or less the pass stops.
                        if (allocSize <= 0) break;

                        using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                        {
                            byte[] buffer = new byte[BufferSize];
                            // Random buffers are refilled before every write, while fixed-pattern
                            // buffers are filled once.
                            Random? rnd = useRandom ? new Random() : null;
                            if (!useRandom)
                            {
                                Array.Fill(buffer, fillByte);
                            }

                            long remaining = allocSize;
                            while (remaining > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (useRandom)
                                {
                                    rnd!.NextBytes(buffer);
                                }

                                int toWrite = (int)Math.Min(remaining, BufferSize);
                                try
                                {
                                    await fs.WriteAsync(buffer.AsMemory(0, toWrite), ct);
                                }
                                catch (IOException)
                                {
                                    // Disk full or error
                                    break;
                                }
                                remaining -= toWrite;
                                totalWritten += toWrite;

                                int percent = (int)((double)totalWritten / totalToWrite * 100);
                                // Capped at 99 so that 100 is reported only once all passes have
                                // finished.
                                percent = Math.Min(percent, 99);
                                progressCallback(percent, $"Pass {pass + 1}/{passes}");
                            }
                            await fs.FlushAsync(ct);
                        }
                    }
                    catch (IOException)
                    {
                        // Out of space or no more space to allocate
                        break;
                    }
                }

                // Delete all temporary files to free space for next pass
                var tempFiles = Directory.GetFiles(tempDir);
                // Deleting this pass's filler files returns the space before the next pass writes
                // over it. Delete failures are ignored.
                foreach (var f in tempFiles)
                {
                    try { File.Delete(f); } catch { }
                }
            }

            progressCallback(100, "Klart");
        }
        finally
        {
            try
            {
                // Runs even on cancellation or error, removing the folder and any filler files
                // still inside it.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Folders are counted recursively, and an unreadable folder adds nothing.
    /// </summary>
    private static int CountFiles(IEnumerable<string> paths)
    {
        int count = 0;
        foreach (var p in paths)
        {
            if (File.Exists(p)) count++;
            else if (Directory.Exists(p))
            {
                try
                {
                    count += Directory.GetFiles(p, "*", SearchOption.AllDirectories).Length;
                }
                catch { /* Ignore inaccessible directories during count */ }
            }
        }
        // Returns at least 1 so that the progress division never divides by zero.
        return count > 0 ? count : 1;
    }

    /// <summary>
    /// Works depth-first: it wipes this folder's own files, then each subfolder, then tries to
    /// remove the folder. It returns the processed count after finishing this subtree.
    /// </summary>
    private static async Task<int> WipeDirectoryAsync(string directoryPath, WipeMethod method, int filesProcessed, int totalFiles, Action<int, string> progressCallback, CancellationToken ct)
    {
        int currentProcessed = filesProcessed;

        IEnumerable<string> files;
        try
        {
            // Only this folder's own files are listed here; subfolders are handled by the
            // recursion below.
            files = Directory.GetFiles(directoryPath);
        }
        catch (DirectoryNotFoundException)
        {
            // Directory already deleted; any other failure, such as denied access, reaches the caller
            files = Array.Empty<string>();
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // A link is deleted as it is, so the file it points to is left alone.
            if (new FileInfo(file).LinkTarget != null)
            {
                File.Delete(file);
                continue;
            }
            
            await WipeFileAsync(file, method, ct, f => 
            {
                currentProcessed++;
                int percent = (int)((double)currentProcessed / totalFiles * 100);
                progressCallback(percent, f);
            });
        }

        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.GetDirectories(directoryPath);
        }
        catch (DirectoryNotFoundException)
        {
            dirs = Array.Empty<string>();
        }

        foreach (var dir in dirs)
        {
            ct.ThrowIfCancellationRequested();
            // A symbolic link or junction is removed as a link and not followed, so nothing
            // outside the chosen folder is wiped.
            if (new DirectoryInfo(dir).LinkTarget != null)
            {
                Directory.Delete(dir);
                continue;
            }
            currentProcessed = await WipeDirectoryAsync(dir, method, currentProcessed, totalFiles, progressCallback, ct);
        }

        try
        {
            // This delete is not recursive, so it succeeds only once every file and subfolder has
            // been removed. Otherwise the folder stays where it is.
            Directory.Delete(directoryPath);
        }
        catch (Exception)
        {
            // Could not delete folder (something was added to it or it is in use), ignore
        }

        return currentProcessed;
    }

    /// <summary>
    /// Reports the file and then deletes it. On cancellation it deletes the file without finishing
    /// the passes and rethrows, which stops the whole wipe. A file that is already gone is skipped
    /// without being counted; any other failure reaches the caller and stops the wipe.
    /// </summary>
    private static async Task WipeFileAsync(string filePath, WipeMethod method, CancellationToken ct, Action<string> fileProcessedCallback)
    {
        try
        {
            // Remove read-only attribute if present
            var attributes = File.GetAttributes(filePath);
            // The read-only flag is cleared so the overwrite streams and the final delete can get
            // write access to the file.
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
            }

            long fileLength = new FileInfo(filePath).Length;

            // Empty files need no overwrite and go straight to reporting and deletion.
            if (fileLength > 0)
            {
                switch (method)
                {
                    case WipeMethod.Fast:
                        await OverwriteFileAsync(filePath, fileLength, 0, ct);
                        break;

                    case WipeMethod.TwoPass:
                        await OverwriteFileAsync(filePath, fileLength, 0, ct);
                        await OverwriteFileRandomAsync(filePath, fileLength, ct);
                        break;

                    case WipeMethod.DoD:
                        await OverwriteFileAsync(filePath, fileLength, 0, ct);
                        await OverwriteFileAsync(filePath, fileLength, 255, ct);
                        await OverwriteFileRandomAsync(filePath, fileLength, ct);
                        break;
                }
            }

            // The file is reported before it is deleted, so the callback fires even if the delete
            // then fails.
            fileProcessedCallback(filePath);
            
            // Final Delete
            File.Delete(filePath);
        }
        catch (OperationCanceledException)
        {
            // Cleanup on cancellation
            try { File.Delete(filePath); } catch { }
            throw;
        }
        catch (FileNotFoundException)
        {
        }
    }

    /// <summary>
    /// Opens the existing file without truncating it and writes fillByte over it from the start for
    /// exactly length bytes. For 100,000 bytes that is one write of 65,536 bytes and one of 34,464.
    /// </summary>
    private static async Task OverwriteFileAsync(string filePath, long length, byte fillByte, CancellationToken ct)
    {
        byte[] buffer = new byte[BufferSize];
        Array.Fill(buffer, fillByte);

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        
        long remaining = length;
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            int toWrite = (int)Math.Min(remaining, BufferSize);
            await fs.WriteAsync(buffer.AsMemory(0, toWrite), ct);
            remaining -= toWrite;
        }

        await fs.FlushAsync(ct);
    }

    /// <summary>
    /// Uses the same chunking as OverwriteFileAsync, but each chunk is a new draw from a single
    /// Random instance.
    /// </summary>
    private static async Task OverwriteFileRandomAsync(string filePath, long length, CancellationToken ct)
    {
        byte[] buffer = new byte[BufferSize];
        var rnd = new Random();

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        
        long remaining = length;
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            rnd.NextBytes(buffer);
            int toWrite = (int)Math.Min(remaining, BufferSize);
            await fs.WriteAsync(buffer.AsMemory(0, toWrite), ct);
            remaining -= toWrite;
        }

        await fs.FlushAsync(ct);
    }
}
