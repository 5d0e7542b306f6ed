// Stands in for System.Printing.PrintSystemJobInfo and PrintJobInfoCollection (Windows spooler
// API, part of WPF): a CUPS job and the jobs of one CUPS queue.
using System.Collections;

namespace System.Printing;

public sealed class PrintJobInfoCollection : IEnumerable<PrintSystemJobInfo>
{
    private readonly List<PrintSystemJobInfo> _jobs;

    internal PrintJobInfoCollection(List<PrintSystemJobInfo> jobs) => _jobs = jobs;

    public IEnumerator<PrintSystemJobInfo> GetEnumerator() => _jobs.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PrintSystemJobInfo
{
    private readonly string _queue;
    private readonly int _state;

    internal PrintSystemJobInfo(string queue, int id, string name, int state)
    {
        _queue = queue;
        JobIdentifier = id;
        Name = name;
        _state = state;
    }

    public int JobIdentifier { get; }
    /// <summary>The job title, which the printing side sets from the document name.</summary>
    public string Name { get; }
    public bool IsCompleted => _state == Cups.Completed;
    public bool IsPrinting => _state == Cups.Processing;
    public bool IsPaused => _state is Cups.Held or Cups.Stopped;
    public bool IsInError => _state == Cups.Aborted;
    public bool IsDeleted => _state == Cups.Canceled;

    /// <summary>Throws when CUPS refuses, e.g. for a job that has already finished.</summary>
    public void Cancel()
    {
        if (Cups.cupsCancelJob(_queue, JobIdentifier) == 0)
            throw new InvalidOperationException(Cups.LastError);
    }
}
