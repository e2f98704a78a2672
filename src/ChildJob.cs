using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// A Win32 job object that ends its processes when it is closed. A process put into the job brings
/// every process that it starts along with it.
/// </summary>
internal sealed class ChildJob : IDisposable {
  [StructLayout(LayoutKind.Sequential)] private struct Limits {
    internal long PerProcessUserTimeLimit, PerJobUserTimeLimit; internal uint LimitFlags;
    internal UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; internal uint ActiveProcessLimit;
    internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass;
    internal ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    internal UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
  }
  [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
  [DllImport("kernel32", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Limits limits, int size);
  [DllImport("kernel32", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
  [DllImport("kernel32", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32", SetLastError = true)] private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
  [DllImport("kernel32", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);

  private IntPtr handle;

  internal ChildJob() {
    handle = CreateJobObject(IntPtr.Zero, null);
    if (handle == IntPtr.Zero) throw new Win32Exception();
    // Class 9 is the extended limit information; 0x2000 ends every process when the last handle
    // to the job is closed.
    Limits limits = new Limits { LimitFlags = 0x2000 };
    if (!SetInformationJobObject(handle, 9, ref limits, Marshal.SizeOf(typeof(Limits)))) { CloseHandle(handle); throw new Win32Exception(); }
  }

  internal void Assign(Process process) {
    // The process is opened by its id, because Process.Handle is not an OS handle under Mono.
    // 0x0101 asks for the set-quota and terminate rights that the assignment needs.
    IntPtr opened = OpenProcess(0x0101, false, process.Id);
    if (opened == IntPtr.Zero) throw new Win32Exception();
    try { if (!AssignProcessToJobObject(handle, opened)) throw new Win32Exception(); }
    finally { CloseHandle(opened); }
  }
  /// <summary>
  /// Ends every process in the job. The job itself stays open for the next process.
  /// </summary>
  internal void Terminate() { if (handle != IntPtr.Zero) TerminateJobObject(handle, 1); }
  public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
}
