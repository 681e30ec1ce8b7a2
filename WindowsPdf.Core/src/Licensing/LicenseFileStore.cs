/*
 * Keeps LicenseData on disk as a small JSON file, one copy in each of the given folders (the
 * roaming and the local application-data folder). Save raises the Saves counter and writes every
 * copy; LoadLatest reads them all and takes the one with the highest counter, so a copy that missed
 * a write is passed over. When bound to the machine, each file carries a hash of the machine id and
 * a file written on another machine is ignored. A folder that cannot be read or written is skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using WindowsPdf.Core;

namespace Licensing;

internal sealed class LicenseFileStore
{
	private const string FileName = "license.json";

	private readonly string[] directories;

	private readonly string machineHash;

	private readonly bool bindToMachine;

	public LicenseFileStore(string[] directories, string machineId, bool bindToMachine)
	{
		this.directories = directories;
		this.bindToMachine = bindToMachine;
		machineHash = LicenseValidator.Sha256Hex(Encoding.UTF8.GetBytes(machineId ?? string.Empty));
	}

	/// <summary>
	/// The stored copy with the highest Saves, or fresh data when no folder holds a usable copy.
	/// </summary>
	public LicenseData LoadLatest()
	{
		return directories.Select(Read).Where(d => d != null).OrderByDescending(d => d.Saves).FirstOrDefault() ?? new LicenseData();
	}

	public void Save(LicenseData data)
	{
		data.Saves++;
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(new StoredLicense(machineHash, data));
		foreach (string directory in directories)
		{
			try
			{
				Directory.CreateDirectory(directory);
				string path = Path.Combine(directory, FileName);
				// Written beside the target and moved over it, so a crash never leaves half a file.
				File.WriteAllBytes(path + ".tmp", json);
				File.Move(path + ".tmp", path, overwrite: true);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
			}
		}
	}

	private LicenseData Read(string directory)
	{
		try
		{
			string path = Path.Combine(directory, FileName);
			if (!File.Exists(path))
			{
				return null;
			}
			StoredLicense stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllBytes(path));
			if (stored?.Data == null || (bindToMachine && stored.Machine != machineHash))
			{
				return null;
			}
			return stored.Data;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
		{
			return null;
		}
	}

	private sealed record StoredLicense(string Machine, LicenseData Data);
}
