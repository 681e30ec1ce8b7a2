/*
 * One signature dictionary as read from the file, before its contents are checked.
 */
namespace WindowsPdf.Core;

internal sealed record RawSignature(byte[] Contents, int[] ByteRange, string SubFilter, string Reason, string Time, int DocMdp);
