/*
 * Checks for, downloads and launches application updates. FetchLatestInfo requests a manifest from
 * UpdateEndpoint, and ParseManifest verifies its ECDSA signature, version and package entry to
 * produce a ReleaseInfo. DownloadFile streams that package into a cache file, checking its size
 * and SHA-256 checksum. SaveAs checks the same file again before starting it. The channel and
 * package suffix are fixed at construction and gate every step: Beta never fetches or downloads,
 * and only Stable launches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Licensing;

/// <summary>
/// Holds one HttpClient for its whole lifetime, so callers must dispose the checker to release it.
/// </summary>
public sealed class UpdateChecker : IUpdateClient, IDisposable
{
	public static readonly Uri UpdateEndpoint = new Uri(Messages.Messages.tT());
	private const long MaxPackageSizeBytes = 1L << 31; // 2 GiB hard ceiling
	private readonly HttpClient httpClient;
	/// <summary>
	/// DER SubjectPublicKeyInfo bytes that ParseManifest imports into ECDsa to check the manifest
	/// signature.
	/// </summary>
	private readonly byte[] publicKeyDer;
	private readonly string downloadCacheDirectory;
	/// <summary>
	/// Chooses both the manifest's package entry and the cached file name, so the two always agree
	/// for one checker.
	/// </summary>
	private readonly string packageSuffix;
	private readonly Action<string, string> launchInstaller;
	private readonly Version currentVersion;
	private readonly Channel channel;

	[DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
	private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[] packageFullName);

	private static string PublicKeyBase64
	{
		get { return Messages.Messages.tE(); }
	}

	public Version Version
	{
		get { return currentVersion; }
	}

	public Channel CurrentChannel
	{
		get { return channel; }
	}

	public UpdateChecker(string currentVersion)
		: this(currentVersion, null, null, null, null, null, null)
	{
	}

	/// <summary>
	/// Every null argument falls back to a production default, so the public constructor behaves
	/// the same as passing all nulls.
	/// </summary>
	internal UpdateChecker(string currentVersion, HttpMessageHandler handler, byte[] publicKeyDer, string downloadCacheDirectory, Channel? channelOverride, string packageSuffix, Action<string, string> startProcess)
	{
		// An unparsable current version becomes 0.0.0, so any valid offered version counts as
		// newer.
		this.currentVersion = UpdateChecker.ParseVersion(currentVersion) ?? new Version(0, 0, 0);
		this.publicKeyDer = publicKeyDer ?? Convert.FromBase64String(UpdateChecker.PublicKeyBase64);
		this.downloadCacheDirectory = downloadCacheDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.Messages.cz(), Messages.Messages.te());
		Channel? num1 = channelOverride;
		channel = num1.HasValue ? num1.GetValueOrDefault() : UpdateChecker.DetectInstallKind(AppContext.BaseDirectory);
		this.packageSuffix = packageSuffix ?? UpdateChecker.PackageSuffixFor(CurrentChannel);
		// Receives the file path and argument string, and by default hands them to the shell.
		launchInstaller = startProcess ?? ((fileName, arguments) => Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true }));
		// An injected handler is not disposed with the client, so the caller keeps ownership of
		// it.
		httpClient = ((handler == null) ? new HttpClient() : new HttpClient(handler, false));
		// With no client-wide timeout, the manifest fetch relies on its own 20-second linked token
		// and downloads rely only on the caller's token.
		httpClient.Timeout = Timeout.InfiniteTimeSpan;
		httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(Messages.Messages.cz(), this.Version.ToString(3)));
	}

	/// <summary>
	/// Non-Windows always yields Nightly. On Windows the package-name probe decides first, and the
	/// marker file is checked only after that.
	/// </summary>
	internal static Channel DetectInstallKind(string appDirectory)
	{
		if (!OperatingSystem.IsWindows())
		{
			return Channel.Nightly;
		}
		int length = 0;
		// Only a result of exactly 15700 continues to the file check. Any other return code
		// classifies the install as Beta.
		if (UpdateChecker.GetCurrentPackageFullName(ref length, null) != 15700)
		{
			return Channel.Beta;
		}
		if (!File.Exists(Path.Combine(appDirectory, Messages.Messages.tF())))
		{
			return Channel.Nightly;
		}
		return Channel.Stable;
	}

	/// <summary>
	/// On Windows the suffix depends on the channel. Elsewhere it depends on the operating system
	/// and, on macOS, the process architecture.
	/// </summary>
	private static string PackageSuffixFor(Channel kind)
	{
		if (!OperatingSystem.IsWindows())
		{
			if (!OperatingSystem.IsMacOS())
			{
				return Messages.Messages.tf();
			}
			if (RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
			{
				return Messages.Messages.tG();
			}
			return Messages.Messages.tg();
		}
		if (kind != Channel.Stable)
		{
			return Messages.Messages.tH();
		}
		return Messages.Messages.th();
	}

	private static Version ParseVersion(string text)
	{
		if (!Version.TryParse(text, out var result) || result.Build < 0 || result.Revision >= 0)
		{
			return null;
		}
		return result;
	}

	/// <summary>
	/// Network, IO and timeout failures become a failed result unless the caller cancelled. In that
	/// case the OperationCanceledException propagates.
	/// </summary>
	public async Task<UpdateResult> FetchLatestInfo(CancellationToken cancellationToken = default(CancellationToken))
	{
		if (CurrentChannel == Channel.Beta)
		{
			return new UpdateResult(true, null, Messages.Messages.uU());
		}
		try
		{
			using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeoutSource.CancelAfter(TimeSpan.FromSeconds(20.0));
			using HttpResponseMessage response = await httpClient.GetAsync(new Uri(UpdateChecker.UpdateEndpoint?.ToString() + Messages.Messages.uu() + this.Version.ToString(3)), timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
			if (!response.IsSuccessStatusCode)
			{
				return UpdateChecker.Failure(Messages.Messages.uV());
			}
			string text = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
			// Rejects response bodies longer than 65536 characters before any JSON parsing.
			if (text.Length > 65536)
			{
				return UpdateChecker.Failure(Messages.Messages.tk());
			}
			using JsonDocument json = JsonDocument.Parse(text);
			string document = json.RootElement.GetProperty(Messages.Messages.uv()).GetString() ?? Messages.Messages.S();
			// A missing string value or an empty one means nothing is offered, so it is reported
			// as up to date rather than as an error.
			if (document.Length == 0)
			{
				return UpToDateResult();
			}
			return ParseManifest(document);
		}
		catch (Exception e) when ((e is HttpRequestException || e is IOException || e is OperationCanceledException) && !cancellationToken.IsCancellationRequested)
		{
			return UpdateChecker.Failure(Messages.Messages.uV());
		}
		catch (Exception e2) when (e2 is JsonException || e2 is KeyNotFoundException || e2 is InvalidOperationException)
		{
			return UpdateChecker.Failure(Messages.Messages.tk());
		}
	}

	private static UpdateResult Failure(string reason)
	{
		return new UpdateResult(false, null, reason);
	}

	private UpdateResult UpToDateResult()
	{
		return new UpdateResult(true, null, Messages.Messages.tI() + this.Version.ToString(3) + Messages.Messages.o());
	}

	/// <summary>
	/// Expects "payload.signature", each part base64url-encoded. Structural or signature problems
	/// and content problems return different failure messages.
	/// </summary>
	internal UpdateResult ParseManifest(string document)
	{
		string[] fields = document.Trim().Split('.');
		if (fields.Length != 2)
		{
			return UpdateChecker.Failure(Messages.Messages.ti());
		}
		byte[] raw = UpdateChecker.DecodeBase64Url(fields[0]);
		byte[] signature = UpdateChecker.DecodeBase64Url(fields[1]);
		if (raw == null || signature == null)
		{
			return UpdateChecker.Failure(Messages.Messages.ti());
		}
		try
		{
			using ECDsa eCDsa = ECDsa.Create();
			eCDsa.ImportSubjectPublicKeyInfo(publicKeyDer, out var _);
			// The signature covers the ASCII text of the encoded first field, not the decoded JSON
			// bytes, so re-encoding the payload would break verification.
			if (!eCDsa.VerifyData(Encoding.ASCII.GetBytes(fields[0]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
			{
				return UpdateChecker.Failure(Messages.Messages.ti());
			}
			using JsonDocument json = JsonDocument.Parse(raw);
			JsonElement root = json.RootElement;
			JsonElement jsonElement = root.GetProperty(Messages.Messages.tJ());
			if (jsonElement.GetString() != Messages.Messages.tj())
			{
				return UpdateChecker.Failure(Messages.Messages.ti());
			}
			jsonElement = root.GetProperty(Messages.Messages.tK());
			Version version = ParseVersion(jsonElement.GetString());
			if (version == null)
			{
				return UpdateChecker.Failure(Messages.Messages.tk());
			}
			// An equal or older version is not an update. For example, an offered 2.0.0 against a
			// current 2.0.0 reports up to date.
			if (version <= this.Version)
			{
				return UpToDateResult();
			}
			jsonElement = root.GetProperty(Messages.Messages.tL());
			// A release without an entry for this platform's suffix is treated as up to date
			// rather than as a failure.
			if (!jsonElement.TryGetProperty(packageSuffix, out var value))
			{
				return UpToDateResult();
			}
			jsonElement = value.GetProperty(Messages.Messages.tl());
			string text = (jsonElement.GetString() ?? Messages.Messages.S()).ToLowerInvariant();
			jsonElement = value.GetProperty(Messages.Messages.tM());
			long num = jsonElement.GetInt64();
			jsonElement = value.GetProperty(Messages.Messages.tm());
			// Fails unless the URI is absolute HTTPS, the size is from 1 to MaxPackageSizeBytes
			// inclusive, and the checksum is exactly 64 hex characters. The checksum is
			// lower-cased earlier so later ordinal comparisons match ToHexStringLower.
			if (!(!Uri.TryCreate(jsonElement.GetString(), UriKind.Absolute, out Uri result) || !(result.Scheme == Uri.UriSchemeHttps) || num <= 0 || num > MaxPackageSizeBytes || text.Length != 64 ? false : text.All(char.IsAsciiHexDigit)))
			{
				return UpdateChecker.Failure(Messages.Messages.tk());
			}
			string value2;
			if (!root.TryGetProperty(Messages.Messages.tN(), out var value3))
			{
				value2 = Messages.Messages.S();
			}
			else
			{
				value2 = value3.GetString() ?? Messages.Messages.S();
			}
			string notes = value2;
			// Notes are optional and cut to their first 4000 characters.
			return new UpdateResult(true, new ReleaseInfo(version, result, num, text, (notes.Length > 4000) ? notes.Substring(0, 4000) : notes), Messages.Messages.tn() + version.ToString(3) + Messages.Messages.tO());
		}
		catch (Exception e) when (e is CryptographicException || e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException)
		{
			return UpdateChecker.Failure(Messages.Messages.tk());
		}
	}

	private static byte[] DecodeBase64Url(string value)
	{
		string text = value.Replace('-', '+').Replace('_', '/');
		// Restores the padding that base64url omits. A length of 10 gives (4 - 2) % 4 = 2 '='
		// signs, and a length of 12 gives none.
		text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
		try
		{
			return Convert.FromBase64String(text);
		}
		catch (FormatException)
		{
			return null;
		}
	}

	/// <summary>
	/// The path is built from the cache directory, version and suffix, so DownloadFile and SaveAs
	/// always resolve the same file for a given release.
	/// </summary>
	private string InstallerPathFor(ReleaseInfo update)
	{
		return Path.Combine(downloadCacheDirectory, Messages.Messages.to() + update.Version.ToString(3) + Messages.Messages.mQ() + packageSuffix + (packageSuffix == Messages.Messages.th() ? Messages.Messages.tQ() : ((packageSuffix == Messages.Messages.tf()) ? Messages.Messages.tp() : Messages.Messages.tP())));
	}

	public async Task<string> DownloadFile(ReleaseInfo update, IProgress<double> progress = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (CurrentChannel == Channel.Beta)
		{
			throw new UpdateException(Messages.Messages.GPl());
		}
		string path = InstallerPathFor(update);
		// A cached file that already matches the size and checksum is reused without any network
		// request.
		if (await VerifyInstallerFileAsync(path, update, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
		{
			progress?.Report(1.0);
			return path;
		}
		Directory.CreateDirectory(downloadCacheDirectory);
		// Data goes to a side file and replaces the final path only after verification, so the
		// final path never holds a partial or unverified download.
		string path2 = path + Messages.Messages.JfP();
		try
		{
			using HttpResponseMessage response = await httpClient.GetAsync(update.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			response.EnsureSuccessStatusCode();
			// A missing Content-Length is null, which never equals Size, so such responses are
			// rejected before any bytes are written.
			if (response.Content.Headers.ContentLength != update.Size)
			{
				throw new UpdateException(Messages.Messages.ExD());
			}
			IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			long copied = 0L;
			await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
			{
				await using FileStream destination = new FileStream(path2, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
				byte[] buffer = new byte[81920];
				while (true)
				{
					int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					if (read == 0)
					{
						break;
					}
					hash.AppendData(buffer, 0, read);
					await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					copied += read;
					// Reports the fraction done, for example 81920 of 163840 bytes gives 0.5.
					progress?.Report((double)copied / (double)update.Size);
				}
			}
			// Both the byte count and the digest must match. A server sending extra bytes after a
			// correct Content-Length still fails here.
			if (copied != update.Size || !string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), update.Checksum, StringComparison.Ordinal))
			{
				throw new UpdateException(Messages.Messages.Pfw());
			}
			File.Move(path2, path, overwrite: true);
			return path;
		}
		finally
		{
			// Runs on success too. After the move the side file no longer exists, and File.Delete
			// does nothing for a missing file.
			try
			{
				File.Delete(path2);
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// Returns false for a missing file. A wrong size short-circuits before the file is hashed.
	/// </summary>
	private static async Task<bool> VerifyInstallerFileAsync(string path, ReleaseInfo update, CancellationToken cancellationToken)
	{
		if (!File.Exists(path))
		{
			return false;
		}
		await using FileStream stream = File.OpenRead(path);
		return stream.Length == update.Size && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) == update.Checksum;
	}

	/// <summary>
	/// Launches only on Stable, and only the exact cache path for this release, compared
	/// case-insensitively after full-path resolution.
	/// </summary>
	public void SaveAs(ReleaseInfo update, string installerPath, bool silent)
	{
		if (CurrentChannel != Channel.Stable)
		{
			throw new UpdateException(Messages.Messages.tq());
		}
		if (!string.Equals(Path.GetFullPath(installerPath), Path.GetFullPath(InstallerPathFor(update)), StringComparison.OrdinalIgnoreCase))
		{
			throw new UpdateException(Messages.Messages.tR());
		}
		using FileStream source = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		// Re-hashes the file even if DownloadFile just verified it. The stream stays open with
		// read-only sharing until the installer has been started.
		if (source.Length != update.Size || Convert.ToHexStringLower(SHA256.HashData(source)) != update.Checksum)
		{
			throw new UpdateException(Messages.Messages.tR());
		}
		try
		{
			// A shell launch failure surfaces as UpdateException. Other exceptions from the
			// delegate pass through unchanged.
			launchInstaller(installerPath, Messages.Messages.tr() + (silent ? Messages.Messages.tS() : Messages.Messages.S()));
		}
		catch (Win32Exception)
		{
			throw new UpdateException(Messages.Messages.ts());
		}
	}

	/// <summary>
	/// Disposes the client. An injected handler stays open because it was passed with
	/// disposeHandler false.
	/// </summary>
	public void Dispose()
	{
		httpClient.Dispose();
	}
}
