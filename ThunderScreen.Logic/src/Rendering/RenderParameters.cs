/*
 * Names presentation and scaling modes; LowLatency and Fit are the zero defaults.
 */
namespace ThunderScreen.Logic.Rendering;

public enum PresentMode { LowLatency, VSync }
public enum ScalingMode { Fit, Stretch, Fill, PixelExact }
