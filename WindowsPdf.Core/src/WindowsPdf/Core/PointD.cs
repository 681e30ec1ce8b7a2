/*
 * Immutable double-precision point used for view-space positions throughout.
 */
namespace WindowsPdf.Core;

public readonly record struct PointD(double X, double Y);
