/*
 * Fingerprints a file quickly as the lowercase hex MD5 of its length, its first 64 KiB and, above
 * 128 KiB, its last 64 KiB. Other bytes are ignored, and a missing file or any error gives an
 * empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace alreTia.Services;

public static class QuickHashService
{
    private const int ChunkSize = 64 * 1024;

    public static string ComputeQuickHash(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return string.Empty;

            var fileSize = fileInfo.Length;

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var md5 = MD5.Create();

            // Hashing the size first separates files whose sampled chunks match but whose lengths
            // differ.
            var sizeBytes = BitConverter.GetBytes(fileSize);
            md5.TransformBlock(sizeBytes, 0, sizeBytes.Length, null, 0);

            var firstChunk = new byte[Math.Min(ChunkSize, fileSize)];
            var firstRead = stream.Read(firstChunk, 0, firstChunk.Length);
            if (firstRead > 0)
                md5.TransformBlock(firstChunk, 0, firstRead, null, 0);

            // The tail is read only beyond 128 KiB so it never overlaps the head; a 100 KiB file
            // hashes just its first 64 KiB.
            if (fileSize > ChunkSize * 2)
            {
                stream.Seek(-ChunkSize, SeekOrigin.End);
                var lastChunk = new byte[ChunkSize];
                var lastRead = stream.Read(lastChunk, 0, lastChunk.Length);
                if (lastRead > 0)
                    md5.TransformBlock(lastChunk, 0, lastRead, null, 0);
            }

            md5.TransformFinalBlock([], 0, 0);

            var hash = md5.Hash ?? [];
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));

            return sb.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }
}
