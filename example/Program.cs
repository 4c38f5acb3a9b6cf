/*
 * Runs one session against the library: initialize, print every target's name, then on the first
 * target connect, copy the command-line file to the device root with a printing progress callback,
 * list the root, release it and uninitialize. Statuses are printed, not checked, so later steps
 * run even after a failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CalveVia.Interop;

// Lists the targets, connects the first, copies the PC file named on the command line onto it,
// lists the device's root and lets it go, printing each result.
if (args.Length != 1)
{
    Console.WriteLine("usage: CalveVia.Example <file to copy onto the first target>");
    return 2;
}
Console.WriteLine($"Initialize: {CalFunctions.Initialize()}");
IntPtr ids = IntPtr.Zero;
uint count = 0;
Console.WriteLine($"GetTargets: {CalFunctions.GetTargets(ref ids, ref count)}, {count} target(s)");
for (int i = 0; i < count; i++)
{
    // Ids form a packed array of 32-bit values, so id i sits at byte offset 4*i.
    uint id = (uint)Marshal.ReadInt32(ids, 4 * i), size = 256;
    IntPtr name = Marshal.AllocHGlobal((int)size);
    int status = CalFunctions.GetTargetName(id, name, ref size);
    Console.WriteLine($"  target {id}: {Marshal.PtrToStringUTF8(name)} (GetTargetName: {status})");
    Marshal.FreeHGlobal(name);
}
if (count > 0)
{
    uint target = (uint)Marshal.ReadInt32(ids);
    Console.WriteLine($"EstablishConnection({target}): {CalFunctions.EstablishConnection(target)}");
    CalFunctions.CalveVia_ProgressCallback progress = (id, user, percent, file) =>
    {
        Console.WriteLine($"  {file}: {percent}%");
        return 0;
    };
    string dest = "/" + Path.GetFileName(args[0]);
    Console.WriteLine($"CopyFileToTarget({dest}): {CalFunctions.CopyFileToTarget(target, Path.GetFullPath(args[0]), dest, true, progress, IntPtr.Zero)}");
    uint bufferSize = 0, entries = 0;
    // A null buffer only reports the needed bufferSize; the real listing call follows the
    // allocation.
    CalFunctions.GetDirList(target, "/", IntPtr.Zero, ref bufferSize, ref entries);
    IntPtr list = Marshal.AllocHGlobal((int)bufferSize + 1);
    Console.WriteLine($"GetDirList(/): {CalFunctions.GetDirList(target, "/", list, ref bufferSize, ref entries)}, {entries} entries");
    // Each entry is a 4-byte type, a 4-byte length, then that many name bytes, so a length of 6
    // moves at from 0 to 14; type 2 prints as a folder.
    for (int at = 0; at < bufferSize; at += 8 + Marshal.ReadInt32(list, at + 4))
        Console.WriteLine($"  {(Marshal.ReadInt32(list, at) == 2 ? "folder" : "file  ")} {Marshal.PtrToStringUTF8(list + at + 8)}");
    Marshal.FreeHGlobal(list);
    Console.WriteLine($"ReleaseTarget({target}): {CalFunctions.ReleaseTarget(target)}");
}
Console.WriteLine($"Uninitialize: {CalFunctions.Uninitialize()}");
return 0;
