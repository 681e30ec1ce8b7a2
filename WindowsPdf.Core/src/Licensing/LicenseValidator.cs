/*
 * Turns a licence token string into a checked DocumentInfo. The token is split at its single dot
 * and both halves are base64url-decoded. The encoded left half is then checked against each known
 * ECDSA public key, and only after that is the JSON parsed and range-checked. Every failure on the
 * way ends in null rather than an exception, from a bad shape to a failed signature to a missing
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Licensing;

/// <summary>
/// Verifies and reads a signed license token. The wire string is <c>base64url(json)</c> "dot"
/// <c>base64url(sig)</c>; the signature covers the encoded payload part exactly as received, so verifying
/// never re serializes. It never throws on bad input: garbage and forgeries come back as null.
/// </summary>
internal sealed class LicenseValidator
{
	private static readonly string[] DefaultPublicKeys = new string[1] { Messages.Messages.Go() };

	private readonly byte[][] publicKeys;

	public LicenseValidator(IEnumerable<byte[]> subjectPublicKeys = null)
	{
		// A null argument selects the built-in keys. Otherwise the caller's sequence is read once
		// into an array, and an empty sequence makes every token fail.
		byte[][] keys = ((subjectPublicKeys == null) ? DefaultPublicKeys.Select((string x) => Convert.FromBase64String(x)).ToArray() : subjectPublicKeys.ToArray());
		publicKeys = keys;
	}

	/// <summary>Lowercase hex sha256 of the raw bytes.</summary>
	public static string Sha256Hex(byte[] data)
	{
		return Convert.ToHexStringLower(SHA256.HashData(data));
	}

	/// Lowercase hex sha256 of the UTF-8 bytes of a salt prefixed string. 
	public static string FingerprintOf(string value)
	{
		return Sha256Hex(Encoding.UTF8.GetBytes(Messages.Messages.Gh() + value));
	}

	/// <returns>The payload only if the signature is by one of the known keys, the version is supported and
	/// the values are in range; otherwise null.</returns>
	public DocumentInfo ParseLicense(string token)
	{
		// Tokens longer than 4096 characters are refused before any decoding or signature work.
		if (string.IsNullOrEmpty(token) || token.Length > 4096)
		{
			return null;
		}
		int dot = token.IndexOf('.');
		// There must be exactly one dot with text on both sides: "a.b" passes, while ".b", "a."
		// and "a.b.c" all return null.
		if (dot <= 0 || dot != token.LastIndexOf('.') || dot == token.Length - 1)
		{
			return null;
		}
		byte[] signature = FromBase64Url(token.Substring(dot + 1));
		byte[] json = FromBase64Url(token.Substring(0, dot));
		if (signature == null || json == null)
		{
			return null;
		}
		// The signed bytes are the ASCII text of the encoded payload, not the decoded JSON, so the
		// same JSON with different spacing or key order would not verify.
		byte[] payloadBytes = Encoding.ASCII.GetBytes(token.Substring(0, dot));
		// One matching key is enough. Keys are tried in order, and checking stops at the first
		// that verifies.
		if (!publicKeys.Any((byte[] key) => VerifySignature(key, payloadBytes, signature)))
		{
			return null;
		}
		try
		{
			using (JsonDocument document = JsonDocument.Parse(json, default(JsonDocumentOptions)))
			{
				JsonElement root = document.RootElement;
				// Only version 2 payloads are read. A missing property, a non-numeric value or a
				// non-object root throws, is caught below, and also gives null.
				if (root.GetProperty(Messages.Messages.ao()).GetInt32() != 2)
				{
					return null;
				}
				JsonElement property = root.GetProperty(Messages.Messages.GI());
				string title = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.Gi());
				long offset = property.GetInt64();
				property = root.GetProperty(Messages.Messages.GJ());
				string subject = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.Gj());
				string creator = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.GK());
				string author = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.Gk());
				string keywords = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.GL());
				string producer = property.GetString() ?? Messages.Messages.S();
				property = root.GetProperty(Messages.Messages.Gl());
				long createdTicks = property.GetInt64();
				property = root.GetProperty(Messages.Messages.GM());
				long pageCount = property.GetInt64();
				property = root.GetProperty(Messages.Messages.Gm());
				long modifiedTicks = property.GetInt64();
				property = root.GetProperty(Messages.Messages.GN());
				DocumentInfo info = new DocumentInfo(title, offset, subject, creator, author, keywords, producer, createdTicks, pageCount, modifiedTicks, property.GetInt64());
				string kind = info.Title;
				// The payload is accepted only when all of these hold: Title is Gn() or GO();
				// CreatedTicks is above 0; CreatedTicks, PageCount and ModifiedTicks are below
				// 4102444800; FileSize is at least 0 and below 4102444800, and above 0 when Title
				// is GO(). A correctly signed payload that breaks any of these still yields null.
				if (!((kind == Messages.Messages.Gn() || kind == Messages.Messages.GO()) && info.CreatedTicks > 0 && info.CreatedTicks < 4102444800L && info.PageCount < 4102444800L && info.ModifiedTicks < 4102444800L && info.FileSize >= 0 && info.FileSize < 4102444800L && (info.Title != Messages.Messages.GO() || info.FileSize > 0)))
				{
					return null;
				}
				return info;
			}
		}
		catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is FormatException)
		{
		}
		return null;
	}

	/// <summary>ECDSA with SHA-256 and DER encoded signatures. Returns false for a malformed key or signature
	/// or a verification error instead of throwing.</summary>
	private static bool VerifySignature(byte[] publicKey, byte[] data, byte[] signature)
	{
		try
		{
			using (ECDsa ecdsa = ECDsa.Create())
			{
				// The key must be DER SubjectPublicKeyInfo. A malformed key throws
				// CryptographicException, which ends as false.
				ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var _);
				return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
			}
		}
		catch (CryptographicException)
		{
		}
		return false;
	}

	/// <summary>URL and filename safe base64 without padding.</summary>
	internal static string ToBase64Url(byte[] data)
	{
		return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-')
			.Replace('/', '_');
	}

	/// <summary>Decodes base64url, padding added back; null on bad input.</summary>
	private static byte[] FromBase64Url(string text)
	{
		string padded = text.Replace('-', '+').Replace('_', '/');
		// Pads to a multiple of four: a 6-character input gets (4 - 6 % 4) % 4 = 2 '=' signs, and
		// an 8-character one gets none.
		padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
		try
		{
			return Convert.FromBase64String(padded);
		}
		catch (FormatException)
		{
			return null;
		}
	}
}
