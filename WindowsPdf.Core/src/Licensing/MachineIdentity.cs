/*
 * Gets a machine identifier from the OS: a registry value on Windows, the IOPlatformUUID in a
 * child process's output on macOS, and otherwise the first non-empty of two files. A found id is
 * trimmed and cached for the process. If none is found, or one of the listed errors occurs, a
 * local file in the data directory supplies the id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Licensing;

/// <summary>Derives the stable device id from the OS machine identifier where the OS exposes one, and falls
/// back to a random id stored in the data directory elsewhere.</summary>
internal static partial class MachineIdentity
{
	/// <summary>
	/// Set only from an OS id, so the fallback path rereads the local file on every call.
	/// </summary>
	private static string cachedId;

	public static string GetMachineId(string dataDirectory)
	{
		if (cachedId != null)
		{
			return cachedId;
		}
		string text = null;
		try
		{
			if (OperatingSystem.IsWindows())
			{
				using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					using (RegistryKey subKey = baseKey.OpenSubKey(Messages.Messages.gE()))
					{
						text = subKey?.GetValue(Messages.Messages.ge()) as string;
					}
				}
			}
			else if (OperatingSystem.IsMacOS())
			{
				using (Process process = Process.Start(new ProcessStartInfo(Messages.Messages.gF(), Messages.Messages.gf())
				{
					RedirectStandardOutput = true,
					UseShellExecute = false
				}))
				{
					if (process != null)
					{
						string text2 = process.StandardOutput.ReadToEnd();
						// The output has already been read to its end here. The wait is capped at
						// 3000 ms, and its result is not checked.
						process.WaitForExit(3000);
						Match match = PlatformUuidRegex().Match(text2);
						if (match.Success)
						{
							text = match.Groups[1].Value;
						}
					}
				}
			}
			else
			{
				text = (from p in (new string[2]
					{
						Messages.Messages.gG(),
						Messages.Messages.gg()
					}).Where(File.Exists).Select((string path) => File.ReadAllText(path).Trim())
					where p.Length > 0
					select p).FirstOrDefault();
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
		{
			text = null;
		}
		if (!string.IsNullOrWhiteSpace(text))
		{
			return cachedId = text.Trim();
		}
		return ReadOrCreateLocalId(dataDirectory);
	}

	private static string ReadOrCreateLocalId(string dataDirectory)
	{
		string path = Path.Combine(dataDirectory, Messages.Messages.gH());
		try
		{
			if (File.Exists(path))
			{
				string text = File.ReadAllText(path).Trim();
				// Stored ids shorter than 32 characters are replaced. A new id is 24 random bytes,
				// written as 48 hex characters.
				if (text != null && text.Length >= 32)
				{
					return text;
				}
			}
			string text2 = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
			Directory.CreateDirectory(dataDirectory);
			File.WriteAllText(path, text2);
			return text2;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			// This fallback is never written to disk, so it is rebuilt from gh() and the machine
			// name each time.
			return Messages.Messages.gh() + Environment.MachineName;
		}
	}

	/// <summary>IOPlatformUUID is the Darwin hardware UUID.</summary>
	[GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
	private static partial Regex PlatformUuidRegex();
}
