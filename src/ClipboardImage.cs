/*
 * Encodes a Color32 pixel array as a 24-bit uncompressed DIB and places it on the Windows
 * clipboard. The bytes are built in managed memory first, copied into movable global memory, and
 * only then is the clipboard opened, emptied and handed the block. Whoever holds the global block
 * must free it: this method does so on every failure path after allocation, and leaves it alone
 * once SetClipboardData succeeds.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RunCard;

/// <summary>
/// Puts the card on the Windows clipboard as a plain DIB, so it pastes like a screenshot.
/// Stays off on anything but the Windows player. Failures are logged and reported as false.
/// </summary>
internal static class ClipboardImage {
    private const uint CfDib = 8;
    private const uint GmemMoveable = 0x0002;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalFree(IntPtr memory);

    public static bool TryCopy(Color32[] pixels, int width, int height) {
        // The length check guarantees pixels[src + x] below stays in range for every row and
        // column.
        if (Application.platform != RuntimePlatform.WindowsPlayer || pixels == null
            || pixels.Length != width * height) {
            return false;
        }
        try {
            // A 24-bit DIB: BGR rows, each padded to a 4 byte boundary, bottom-up.
            var stride = (width * 3 + 3) & ~3;
            var dib = new byte[40 + stride * height];
            // BITMAPINFOHEADER fields: header size, width, positive height (bottom-up rows), one
            // plane at 12, 24 bits at 14, compression at 16 left zero for uncompressed, image byte
            // count at 20.
            WriteInt(dib, 0, 40);
            WriteInt(dib, 4, width);
            WriteInt(dib, 8, height);
            dib[12] = 1;
            dib[14] = 24;
            WriteInt(dib, 20, stride * height);
            for (var y = 0; y < height; y++) {
                // Row y of the array lands in DIB row y, counted from the bottom, so the array is
                // read as bottom row first.
                var o = 40 + y * stride;
                var src = y * width;
                for (var x = 0; x < width; x++) {
                    var c = pixels[src + x];
                    // Alpha is dropped, and any row padding bytes stay zero from the array's
                    // initialisation.
                    dib[o++] = c.b;
                    dib[o++] = c.g;
                    dib[o++] = c.r;
                }
            }

            var mem = GlobalAlloc(GmemMoveable, (UIntPtr)(uint)dib.Length);
            if (mem == IntPtr.Zero) return false;
            var locked = GlobalLock(mem);
            if (locked == IntPtr.Zero) { GlobalFree(mem); return false; }
            Marshal.Copy(dib, 0, locked, dib.Length);
            GlobalUnlock(mem);

            // The clipboard never took the block here, so it is freed before giving up.
            if (!OpenClipboard(IntPtr.Zero)) { GlobalFree(mem); return false; }
            bool ok;
            try {
                EmptyClipboard();
                ok = SetClipboardData(CfDib, mem) != IntPtr.Zero;
            } finally {
                // Runs even if a call above throws, so the clipboard is not left open.
                CloseClipboard();
            }
            // On failure the memory is still ours to free; on success the clipboard owns it.
            if (!ok) GlobalFree(mem);
            return ok;
        } catch (Exception e) {
            Plugin.Log.LogWarning("Clipboard copy failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes little-endian, least significant byte first, as the header format expects.
    /// </summary>
    private static void WriteInt(byte[] buffer, int offset, int value) {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }
}
