namespace Zalbelor.Net.Files;

/// <summary>批量重命名规则类型。</summary>
public enum RenameRuleType
{
    /// <summary>
    /// The numbers are the wire rule types and must stay stable; 0 is a real rule, not "none".
    /// </summary>
    FindAndReplace = 0,   // 查找替换
    AddParent = 1,        // 添加父目录名称
    Csv = 2,              // CSV 导入
    ResetAllFileName = 3, // 重命名所有文件
    AddSeparator = 4,     // 添加分割符
    AddStr = 5,           // 添加字符串
    DelStr = 6,           // 删除字符
    MoveStr = 7,          // 移动字符
    CapsLook = 8,         // 大小写转换
    StChange = 9,         // 简繁转换
    Music = 10,           // 添加音乐元数据
    Image = 11,           // 添加图片信息
    ChangeHalfWidth = 12, // 半角全角转换
    AddTime = 13          // 添加创建时间或修改时间
}
