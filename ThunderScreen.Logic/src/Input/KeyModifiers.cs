/*
 * Modifier keys are bit flags, so several combine with bitwise OR.
 */
using System;

namespace ThunderScreen.Logic.Input;

[Flags]
public enum KeyModifiers
{
    None = 0,
    Ctrl = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2
}
