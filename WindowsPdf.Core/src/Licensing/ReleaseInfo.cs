using System;

namespace Licensing;

/// <summary>Specifies a program-associated download.</summary>
public sealed record class ReleaseInfo(
    Version Version,
    Uri DownloadUri,
    long Size,
    string Checksum,
    string FileName
);
