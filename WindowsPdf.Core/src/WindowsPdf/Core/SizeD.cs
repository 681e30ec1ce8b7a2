/*
 * Immutable double-precision size, in points unless its user says otherwise.
 */
namespace WindowsPdf.Core;

public readonly record struct SizeD(double Width, double Height);
