using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace RetroKelvinPro
{
    /// <summary>
    /// Sequential write and read speed of a 128 MB test file, written and read in large
    /// sector-aligned blocks with write-through and no OS buffering.
    /// </summary>
    internal static class DiskBench
    {
        const int FileMB = 128;
        const int BlockSize = 1024 * 1024;
        const int Align = 4096;
        /// <summary>FILE_FLAG_NO_BUFFERING, which FileStream passes through to CreateFile.</summary>
        const FileOptions NoBuffering = (FileOptions)0x20000000;

        /// <summary>Throws when the folder can't be written; the test file is deleted in any case.</summary>
        public static string Run(string folder)
        {
            string path = Path.Combine(folder, "rkpro-diskbench.tmp");
            // Unbuffered I/O needs a sector-aligned buffer: the block is taken from a pinned
            // array at the first aligned address.
            byte[] raw = new byte[BlockSize + Align];
            new Random().NextBytes(raw);
            GCHandle pin = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try
            {
                long addr = pin.AddrOfPinnedObject().ToInt64();
                int offset = (int)((Align - addr % Align) % Align);
                int blocks = FileMB * 1024 * 1024 / BlockSize;

                Stopwatch sw = Stopwatch.StartNew();
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1,
                    FileOptions.WriteThrough | NoBuffering))
                {
                    for (int i = 0; i < blocks; i++) fs.Write(raw, offset, BlockSize);
                    fs.Flush(true);
                }
                double write = sw.Elapsed.TotalSeconds;

                sw.Restart();
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1,
                    FileOptions.SequentialScan | NoBuffering))
                {
                    while (fs.Read(raw, offset, BlockSize) > 0) { }
                }
                double read = sw.Elapsed.TotalSeconds;

                CultureInfo inv = CultureInfo.InvariantCulture;
                return "Sequential write   " + (FileMB / write).ToString("0.0", inv) + " MB/s\r\n" +
                       "Sequential read    " + (FileMB / read).ToString("0.0", inv) + " MB/s\r\n\r\n" +
                       "(" + FileMB + " MB test file in " + folder + ", " + BlockSize / 1024 + " KB blocks)";
            }
            finally
            {
                pin.Free();
                try { File.Delete(path); } catch { }
            }
        }
    }
}
