// Stands in for System.Printing.LocalPrintServer and PrintQueue (Windows spooler API, part of WPF):
// the local print server is the CUPS scheduler, and its queues are the CUPS destinations.
namespace System.Printing;

public sealed class LocalPrintServer : IDisposable
{
    /// <summary>Throws for a name CUPS does not know, as the spooler does for an unknown queue.</summary>
    public PrintQueue GetPrintQueue(string printerName)
    {
        var dest = Cups.cupsGetNamedDest(IntPtr.Zero, printerName, null);
        if (dest == IntPtr.Zero)
            throw new InvalidOperationException($"Print queue '{printerName}' not found: {Cups.LastError}");
        Cups.cupsFreeDests(1, dest);
        return new PrintQueue(printerName);
    }

    public void Dispose() { }
}

public sealed class PrintQueue : IDisposable
{
    private List<PrintSystemJobInfo> _jobs = new();

    internal PrintQueue(string name) => Name = name;

    public string Name { get; }

    /// <summary>Jobs not yet finished, as of the last Refresh.</summary>
    public int NumberOfJobs => _jobs.Count(j => !j.IsCompleted && !j.IsDeleted && !j.IsInError);

    public void Refresh() => _jobs = Cups.GetJobs(Name);

    public PrintJobInfoCollection GetPrintJobInfoCollection() => new(Cups.GetJobs(Name));

    public void Dispose() { }
}
