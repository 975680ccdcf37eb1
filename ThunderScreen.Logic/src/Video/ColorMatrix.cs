/*
 * Pairs setting enums that default to Auto with matrix and range enums that default to Unknown.
 */
namespace ThunderScreen.Logic.Video;

public enum ColorMatrixSetting
{
    Auto,
    Bt709,
    Bt601
}

public enum ColorRangeSetting
{
    Auto,
    Limited,
    Full
}

public enum ColorMatrix
{
    Unknown,
    Bt709,
    Bt601,
    Smpte240M,
    Bt2020_10,
    Bt2020_12
}

public enum ColorRange
{
    Unknown,
    Full,
    Limited,
    Range48To208,
    Range64To127
}
