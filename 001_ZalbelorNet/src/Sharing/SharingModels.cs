/*
 * Enums for collaborative and family sharing: member roles and review status with fixed codes, an
 * additive permission flag set, and the direction of a family share.
 */
namespace Zalbelor.Net.Sharing;

// ---------------------------------------------------------------------------
// 协作共享 / 家庭共享 数据模型
// ---------------------------------------------------------------------------

/// <summary>协作共享成员身份（uinfo.role）。1=创建者，2=成员，3=管理员。</summary>
public enum ShareMemberRole
{
    Creator = 1,
    Member = 2,
    Admin = 3
}

/// <summary>协作共享文件审核状态（obj.status）。0=正常，1=审核中，2=违规。</summary>
public enum ShareFileReviewStatus
{
    Processing = 0,
    Reviewing = 1,
    Violation = 2
}

/// <summary>协作共享成员权限位（0=禁止 1=预览 2=上传 4=下载 8=复制；加性）。</summary>
[Flags]
public enum SharePrivilege
{
    /// <summary>
    /// Permissions combine by bitwise OR, e.g. Preview | Download gives 5; None (0) grants nothing.
    /// </summary>
    None = 0,
    Preview = 1,
    Upload = 2,
    Download = 4,
    Copy = 8
}

/// <summary>家庭共享概览条目方向。</summary>
public enum FamilyShareKind
{
    Mine = 0,
    Others = 1
}
