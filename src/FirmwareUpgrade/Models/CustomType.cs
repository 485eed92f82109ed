namespace FirmwareUpgrade.Models;

/// <summary>
/// Explicit values pin each command's number; members follow the order the upgrade runs them, from
/// handshake to starting firmware.
/// </summary>
public enum CustomType
{
    /// <summary>
    /// 开始联络命令
    /// </summary>
    StartLink = 0,

    /// <summary>
    /// 设置射频类型
    /// </summary>
    FlashRadioType = 1,

    /// <summary>
    /// 擦除命令
    /// </summary>
    EarseCommand = 2,

    /// <summary>
    /// 写数据命令
    /// </summary>
    WriteData = 3,

    /// <summary>
    /// 程序结束命令
    /// </summary>
    ProgramEnd = 4,

    /// <summary>
    /// 开始flash工作命令
    /// </summary>
    StartFlashToWork = 5
}
