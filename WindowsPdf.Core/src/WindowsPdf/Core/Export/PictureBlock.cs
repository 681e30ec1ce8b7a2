namespace WindowsPdf.Core.Export;

/// <summary>
/// 图片块——该区域渲染得到的图像。
/// </summary>
internal sealed record PictureBlock(RectD Bounds, RenderedPage Image) : Block(Bounds);
