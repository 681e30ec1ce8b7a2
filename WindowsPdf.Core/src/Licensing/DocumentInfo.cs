/*
 * Holds the payload of a licence token as LicenseValidator.ParseLicense reads it, in the order of
 * its constructor: kind, offset, holder name, device-key hash, key tail, fingerprint, nonce, issue
 * time, end of validity, renewal time and expiry (times in Unix seconds).
 */
namespace Licensing;

internal sealed record DocumentInfo(
	string Title,
	long Offset,
	string Subject,
	string Creator,
	string Author,
	string Keywords,
	string Producer,
	long CreatedTicks,
	long PageCount,
	long ModifiedTicks,
	long FileSize);
