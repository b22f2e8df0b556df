using System.Security.Cryptography;

namespace Deck.Direct;

/// <summary>Downloads a release's installer and keeps it only when it is exactly the announced file.</summary>
/// <remarks>The signature is ECDSA on NIST P-256 over the SHA-256 digest of the whole file, in the 64-byte IEEE P1363
/// form (r then s), checked against a public key in SubjectPublicKeyInfo (DER) form.</remarks>
public sealed class UpdateDownloader {
	/// <summary>The app's own release public key. This one is a placeholder whose private half was never kept, so no
	/// release verifies until the real release key is put here.</summary>
	public static readonly byte[] ReleaseKey = Convert.FromBase64String(
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzWJuCa3QQ3pD7soqMOO4TdtgN2A64BRnkCXXMj9Bk/NFggYq+9AsjS4raXh/HMxz9EQ49PMd58OjAMaS/preiQ==");

	private readonly HttpClient _http;
	private readonly byte[] _key;

	/// <summary><paramref name="key"/> null means <see cref="ReleaseKey"/>.</summary>
	public UpdateDownloader(HttpClient http, byte[]? key) {
		_http = http;
		_key = key ?? ReleaseKey;
	}

	/// <summary>Downloads the installer into <paramref name="folder"/>, reporting the fraction done, and returns its path
	/// once length, SHA-256 and signature all match. Otherwise, cancellation included, the file is deleted and the
	/// error thrown.</summary>
	public async Task<string> DownloadAsync(UpdateInstaller installer, string folder, IProgress<double> progress, CancellationToken cancel) {
		Directory.CreateDirectory(folder);
		// GetFileName keeps the name only, so an escaped separator cannot reach outside the folder.
		var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(installer.File.AbsolutePath)));
		try {
			byte[] hash;
			using (var response = await _http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, cancel)) {
				response.EnsureSuccessStatusCode();
				await using var body = await response.Content.ReadAsStreamAsync(cancel);
				await using var file = File.Create(path);
				using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				var buffer = new byte[81920];
				long done = 0;
				for (int read; (read = await body.ReadAsync(buffer, cancel)) > 0;) {
					done += read;
					// Stops as soon as the file runs past its announced length.
					if (done > installer.Length) throw new InvalidDataException("The installer is longer than announced.");
					sha256.AppendData(buffer, 0, read);
					await file.WriteAsync(buffer.AsMemory(0, read), cancel);
					progress.Report((double)done / installer.Length);
				}
				if (done != installer.Length) throw new InvalidDataException("The installer is shorter than announced.");
				hash = sha256.GetHashAndReset();
			}
			if (!string.Equals(Convert.ToHexString(hash), installer.Sha256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("The installer's SHA-256 does not match.");
			using var key = ECDsa.Create();
			key.ImportSubjectPublicKeyInfo(_key, out _);
			if (!key.VerifyHash(hash, installer.Signature)) throw new InvalidDataException("The installer's signature does not match.");
			return path;
		} catch (Exception) {
			// The file is closed by now; a failed delete leaves it for SelfUpdate's next clean-up of the folder.
			try { File.Delete(path); } catch (Exception) { }
			throw;
		}
	}
}
