/*
 * Mutable public fields with no logic, all starting at default zero values.
 */
using System;

namespace MailSync;

public sealed class SyncResult
{
    public int Folders;
    public int Scanned, Added, Updated, Skipped, Deleted, Errors;
    public bool DeleteSkipped;
    public long TotalInDb;
    public TimeSpan Elapsed;
}
