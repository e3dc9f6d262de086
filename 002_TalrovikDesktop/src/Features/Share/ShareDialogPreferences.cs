namespace Talrovik.Desktop.Features.Share;

public enum ShareChannel
{
    Fellow,
    Wechat,
    Weibo,
    Qzone,
    Command,
}

public enum ShareCodeType
{
    None,
    Random,
    Custom,
}

/// <summary>Filter behind the All / Active / Invalid pill tabs.</summary>
public enum ShareFilter
{
    All,
    Active,
    Invalid,
}

/// <summary>A whole-batch action from the multi-select bar.</summary>
public enum ShareBatchOp
{
    Copy,
    ChangeCode,
    LongTerm,
    AutoOn,
    AutoOff,
    Reset,
    SkipOn,
    SkipOff,
    Cancel,
    Delete,
    Activate,
}

/// <summary>Units for the flow limit editor.</summary>
public enum FlowLimitUnit { Kb, Mb, Gb, Tb }

public interface IShareDialogPreferences
{
    /// <summary>
    /// Returns a nullable value, so callers must handle a share code that has no stored choice.
    /// </summary>
    bool? GetLinkAutofill(string shareCode);
    void SetLinkAutofill(string shareCode, bool value);
    /// <summary>
    /// The last choice is kept, so a new share starts with the previous code type.
    /// </summary>
    ShareCodeType LastCodeType { get; set; }
    string LastCustomCode { get; set; }
}
