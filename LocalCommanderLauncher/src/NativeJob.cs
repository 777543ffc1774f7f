/*
 * On Windows, Initialize creates one unnamed job object with the kill-on-close limit, and Assign
 * adds each child to it, so the kernel ends the children when the launcher's handle to the job
 * closes at process exit. When the kernel32 entry points cannot be bound, Initialize instead
 * registers a ProcessExit handler, and Assign keeps the children in a list that the handler walks.
 * Initialize must run before Assign, because until then job is zero and Assign takes the list
 * path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Ends every assigned runtime child together with the launcher, also through Environment.Exit.
/// On Windows this is a kernel32 job object with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE; where kernel32
/// does not exist, the assigned processes are killed with their trees when the launcher exits.
/// </summary>
internal static class NativeJob
{
  private const uint KillOnJobClose = 0x2000;
  /// <summary>
  /// This is the extended-limit information class, so the buffer passed must be the full
  /// ExtendedLimit layout, not BasicLimit alone.
  /// </summary>
  private const int ExtendedLimitInformation = 9;
  /// <summary>
  /// Zero before Initialize and after a failed binding. Nonzero selects the job-object path in
  /// Assign.
  /// </summary>
  private static IntPtr job;
  /// <summary>
  /// The list is also the lock shared by Assign and the ProcessExit handler.
  /// </summary>
  private static readonly List<Process> assigned = new();

  public static void Initialize()
  {
    try
    {
      job = CreateJobObject(IntPtr.Zero, null);
      // Every other limit stays zero, so the kill-on-close flag is the only one set.
      var info = new ExtendedLimit { Basic = new BasicLimit { LimitFlags = KillOnJobClose } };
      var length = Marshal.SizeOf(info);
      var pointer = Marshal.AllocHGlobal(length);
      try
      {
        // Passing false is correct because the freshly allocated buffer holds no earlier structure
        // to free.
        Marshal.StructureToPtr(info, pointer, false);
        SetInformationJobObject(job, ExtendedLimitInformation, pointer, (uint)length);
      }
      finally { Marshal.FreeHGlobal(pointer); }
    }
    catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
    {
      job = IntPtr.Zero;
      // ProcessExit runs on a normal return and on Environment.Exit, but not when the launcher
      // itself is killed.
      AppDomain.CurrentDomain.ProcessExit += (_, _) =>
      {
        lock (assigned)
          foreach (var process in assigned)
          {
            // An entry that throws, for example one already disposed, is skipped so that the
            // remaining children are still killed.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch { }
          }
      };
    }
  }

  public static void Assign(Process process)
  {
    if (job != IntPtr.Zero)
    {
      // Children in the job are not tracked here, and nothing removes them from it.
      AssignProcessToJobObject(job, process.Handle);
      return;
    }
    lock (assigned)
    {
      // Children that were already ended and disposed by the supervisor are dropped.
      assigned.RemoveAll(old => { try { return old.HasExited; } catch { return true; } });
      assigned.Add(process);
    }
  }

  /// <summary>
  /// Field order and sizes follow JOBOBJECT_BASIC_LIMIT_INFORMATION. The UIntPtr fields follow
  /// pointer size, so the layout fits both 32-bit and 64-bit processes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct BasicLimit
  {
    public long PerProcessUserTimeLimit;
    public long PerJobUserTimeLimit;
    public uint LimitFlags;
    public UIntPtr MinimumWorkingSetSize;
    public UIntPtr MaximumWorkingSetSize;
    public uint ActiveProcessLimit;
    public UIntPtr Affinity;
    public uint PriorityClass;
    public uint SchedulingClass;
  }

  /// <summary>
  /// Follows JOBOBJECT_EXTENDED_LIMIT_INFORMATION, with the six IO_COUNTERS values written out
  /// inline as ulongs.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct ExtendedLimit
  {
    public BasicLimit Basic;
    public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
  }

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

  [DllImport("kernel32.dll")]
  private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

  [DllImport("kernel32.dll")]
  private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
}
