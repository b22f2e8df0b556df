namespace Deck.Direct;

/// <summary>Asks the update server which release of Deck for Windows is newest. Sends only the product, the
/// platform and the two versions.</summary>
public sealed class UpdateChecker {
	/// <summary>Where the question goes.</summary>
	public static readonly Uri Address = new("https://belsarel.example/api/v1/updates");

	private readonly HttpClient _http;
	private readonly Uri _address;

	public UpdateChecker(HttpClient http, Uri? address = null) {
		_http = http;
		_address = address ?? Address;
	}

	/// <summary>Available with the release when the server names one newer than <paramref name="current"/>, UpToDate
	/// when not, Offline when no connection could be made, Failed for a server error or an answer that cannot be read.
	/// Cancellation through <paramref name="cancel"/> propagates.</summary>
	public async Task<UpdateCheck> CheckAsync(Version current, Version windows, CancellationToken cancel) {
		var query = new Uri(_address.AbsoluteUri +
			$"?product={InstallCounter.Product}&platform={InstallCounter.Platform}" +
			$"&version={UpdateNotifier.Format(UpdateManifest.Normalize(current))}&os={windows}");
		try {
			using var response = await _http.GetAsync(query, cancel);
			if (!response.IsSuccessStatusCode) return new UpdateCheck(UpdateStatus.Failed);
			var update = UpdateManifest.Read(await response.Content.ReadAsStringAsync(cancel));
			return UpdateManifest.IsNewer(update.Version, current)
				? new UpdateCheck(UpdateStatus.Available, update)
				: new UpdateCheck(UpdateStatus.UpToDate);
		} catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError) {
			return new UpdateCheck(UpdateStatus.Offline);
		} catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested) {
			// Anything else, a timeout included, is a server that would not serve.
			return new UpdateCheck(UpdateStatus.Failed);
		}
	}
}
