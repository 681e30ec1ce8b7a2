/*
 * Holds the locally stored licence data as plain get/set properties with no checks, so unset
 * references stay null and numbers start at zero.
 */
namespace WindowsPdf.Core;

internal sealed class LicenseData
{
	public byte[] DeviceKey { get; set; }

	public string LicenseKey { get; set; }

	public string Token { get; set; }

	public long Skew { get; set; }

	public long LatestSeen { get; set; }

	public long OfflineSeconds { get; set; }

	public int OfflineStarts { get; set; }

	public bool ServerAnswered { get; set; }

	public Licensing.Platform Refusal { get; set; }

	public long Saves { get; set; }
}
