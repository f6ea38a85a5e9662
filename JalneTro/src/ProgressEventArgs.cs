/*
 * One progress report: the export id, its percentage, status and an optional message.
 */
using System;

public class ProgressEventArgs
{
    public Guid Id { get;  set; }

    public int Percentage { get;  set; }

    public JalneTro.Helpers.ExportStatus ProgressState { get; set; }

    public string? Message { get; set; }
}
