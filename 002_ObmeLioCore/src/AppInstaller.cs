using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObmeLio.Core;

/// <summary>
/// Done and Total count bytes; FilesDone and FilesTotal count files.
/// </summary>
public readonly record struct InstallProgress(long Done, long Total, int FilesDone, int FilesTotal, int Connections = 0, bool Verifying = false);

/// <summary>
/// Unfinished install state, kept so the install can resume.
/// </summary>
public sealed record PendingInstall(string Release, string Version, long Done, long Total);
