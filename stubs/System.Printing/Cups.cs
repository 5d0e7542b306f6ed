// Stands in for the native side of the Windows spooler API (System.Printing): the CUPS client
// library calls that the queue, job and server classes below are built on.
using System.Runtime.InteropServices;

namespace System.Printing;

internal static class Cups
{
    private const string Lib = "libcups.so.2";
    // ipp_jstate_t values of the job states the spooler classes report.
    public const int Held = 4, Processing = 5, Stopped = 6, Canceled = 7, Aborted = 8, Completed = 9;

    [DllImport(Lib)] public static extern IntPtr cupsGetNamedDest(IntPtr http, string name, string? instance);
    [DllImport(Lib)] public static extern void cupsFreeDests(int count, IntPtr dests);
    [DllImport(Lib)] private static extern int cupsGetJobs(out IntPtr jobs, string name, int myJobs, int whichJobs);
    [DllImport(Lib)] private static extern void cupsFreeJobs(int count, IntPtr jobs);
    [DllImport(Lib)] public static extern int cupsCancelJob(string name, int jobId);
    [DllImport(Lib)] private static extern IntPtr cupsLastErrorString();

    public static string LastError => Marshal.PtrToStringUTF8(cupsLastErrorString()) ?? "";

    // cups_job_t; the sequential layout gives the same padding as the C struct.
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsJob
    {
        public int Id;
        public IntPtr Dest, Title, User, Format;
        public int State, Size, Priority;
        public long CompletedTime, CreationTime, ProcessingTime;
    }

    /// <summary>
    /// All jobs CUPS still knows for the queue, finished ones included (-1 = CUPS_WHICHJOBS_ALL),
    /// as the Windows queue keeps a finished job until it is gone.
    /// </summary>
    public static List<PrintSystemJobInfo> GetJobs(string queueName)
    {
        var count = cupsGetJobs(out var jobs, queueName, 0, -1);
        if (count < 0)
            throw new InvalidOperationException(LastError);
        var list = new List<PrintSystemJobInfo>(count);
        var size = Marshal.SizeOf<CupsJob>();
        for (var i = 0; i < count; i++)
        {
            var job = Marshal.PtrToStructure<CupsJob>(jobs + i * size);
            list.Add(new PrintSystemJobInfo(queueName, job.Id, Marshal.PtrToStringUTF8(job.Title) ?? "", job.State));
        }
        cupsFreeJobs(count, jobs);
        return list;
    }
}
