using System.Security.Principal;
using Newtonsoft.Json;

namespace WorkBuddyRepair.UI
{
    /// <summary>
    /// RepairPhase - 修复阶段枚举
    /// </summary>
    public enum RepairPhase
    {
        Scanning,     // 扫描中
        Idle,         // 等待用户操作
        Repairing,    // 修复中
        Success,      // 修复成功
        Failure,      // 修复失败
        Cancelled     // 用户取消
    }
}
