/*
 * Numeric codes that classify detected problems, with -1 for an unrecognised kind.
 */
using WorkBuddyRepair.Config;

namespace WorkBuddyRepair.Models
{
    public enum IssueKind
    {
        Unknown = -1,
        DirInaccessible = 0,
        AsarUnpacked = 1,
        DiskSpace = 2,
        Network = 3,
    }
}
