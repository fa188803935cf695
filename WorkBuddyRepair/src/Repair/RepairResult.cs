/*
 * Three settable fields that record how one repair batch ended; nothing here checks that they
 * agree with each other.
 */
namespace WorkBuddyRepair.Repair;

/// <summary>RunBatch 的结果：成功、失败原因或用户取消了 UAC。</summary>
public sealed class RepairResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool UserCancelled { get; set; }
}
