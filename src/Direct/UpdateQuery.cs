using System.Net.Http;

namespace Deck.Direct;
#nullable enable

/// <summary>
/// A release the update server reported: its version, where to get it, its notes,
/// an installer if it has one, and whether it is critical.
/// </summary>
public sealed record UpdateInfo(
  Version Version,
  Uri Download,
  Uri Notes,
  UpdateInstaller? Installer = null,
  bool Critical = false)
{
}

/// <summary>Where a release's installer is, and what it has to be to run: its length, its hash and its signature.</summary>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature)
{
}

/// <summary>
/// Whether there is a release to fetch; Failed and Offline exist so a manual
/// check can say something truthful instead of that there is nothing new.
/// </summary>
public enum UpdateStatus
{
  /// <summary>
  /// Available with no Update clears the stored release in CheckAsync, just as UpToDate does.
  /// </summary>
  Available,
  UpToDate,
  /// <summary>
  /// Failed and Offline leave the stored release and the interval clock untouched in CheckAsync.
  /// </summary>
  Failed,
  Offline,
}

/// <summary>What a check found, and nothing if it found nothing.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update = null)
{
}
