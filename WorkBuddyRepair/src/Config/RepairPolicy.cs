/*
 * Immutable records that describe one directory to check, with its severity, its flags and how to
 * repair it (create, apply an icacls mask, remove a reparse point).
 */
namespace WorkBuddyRepair.Config;

public sealed record DirRepairPolicy(
    bool Mkdir,
    string? IcaclsMask,
    bool RemoveIfReparsePoint = false
);

public sealed record DirPolicyEntry(
    string Kind,
    string Path,
    DirEntryType EntryType,
    string Severity,
    bool AffectsSingletonLock,
    bool Optional,
    DirRepairPolicy Repair,
    PathBase Base = PathBase.ConfigRoot,
    string Note = ""
);
