/*
 * Lets this signed-in device look up, list, approve or deny login requests identified by
 * ten-character codes. Every server call goes through CallAsync, which asks CloudAccountService
 * for an authorized request and posts JSON to it. DecideAsync keeps a per-profile P-256 key in
 * secure storage, creating it on first use. It uploads the public key and then signs the decision.
 * KeyGate serializes decisions so two concurrent calls cannot each create and store a different
 * key.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static VelriLia.Services.AccessHistory;

namespace VelriLia.Services;

public static class DeviceLogin
{
	public sealed record Request(string Id, string Code, string Challenge, string Device, string Ip,
		long Created, long Expires);
	private sealed record Pending(Request[] Requests);

	private static readonly HttpClient Http = new(new DeviceHandler())
	{
		BaseAddress = new("https://api.example/"),
		Timeout = TimeSpan.FromSeconds(15)
	};
	private static readonly SemaphoreSlim KeyGate = new(1, 1);

	/// <summary>
	/// For example, "abc2-def3 gh" becomes "ABC2DEF3GH", which matches the ten-character pattern.
	/// Other characters, including 0 and 1, are rejected.
	/// </summary>
	public static string ParseCode(string value)
	{
		if (value.StartsWith("elratra-id:login:", StringComparison.Ordinal)) value = value["elratra-id:login:".Length..];
		value = value.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
		if (!Regex.IsMatch(value, "^[A-Z2-9]{10}$")) throw new InvalidOperationException(L.Get("DeviceBadCode"));
		return value;
	}

	/// <summary>
	/// Any non-success status throws, and a null JSON body raises InvalidDataException.
	/// </summary>
	private static async Task<T> CallAsync<T>(string route, object value)
	{
		using var request = await CloudAccountService.Current.CreateDeviceApprovalRequestAsync(route);
		request.Content = JsonContent.Create(value);
		using var response = await Http.SendAsync(request);
		if (!response.IsSuccessStatusCode) throw new InvalidOperationException(L.Get("DeviceUnavailable"));
		return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidDataException();
	}

	public static async Task<Request[]> PendingAsync() => (await CallAsync<Pending>("pending", new { })).Requests;

	public static Task<Request> LookupAsync(string code) => CallAsync<Request>("lookup", new { code = ParseCode(code) });

	public static async Task DecideAsync(Request request, bool approve, long backgroundVersion)
	{
		// The caller passes the BackgroundVersion it saw earlier, so any change since then aborts
		// before any key work.
		if (AppLock.BackgroundVersion != backgroundVersion) throw new InvalidOperationException(L.Get("DeviceConfirmAgain"));
		string session = CloudAccountService.Current.AccessToken ?? throw new InvalidOperationException();
		await KeyGate.WaitAsync();
		try
		{
			var name = ProfileStorage.Key("device.approval.key.v1");
			var value = await SecureStorage.Default.GetAsync(name);
			// A new key is always generated, but it is replaced by the stored one when the import
			// succeeds.
			using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
			if (value is null)
			{
				// Exported private-key bytes are zeroed once stored or imported, even if that step
				// throws.
				var bytes = key.ExportPkcs8PrivateKey();
				try { await SecureStorage.Default.SetAsync(name, Convert.ToBase64String(bytes)); }
				finally { CryptographicOperations.ZeroMemory(bytes); }
			}
			else
			{
				var bytes = Convert.FromBase64String(value);
				try { key.ImportPkcs8PrivateKey(bytes, out _); }
				finally { CryptographicOperations.ZeroMemory(bytes); }
			}
			// The public key is sent before every decision. Afterwards the session token and
			// BackgroundVersion are rechecked, because either could have changed during the
			// awaits.
			await CallAsync<object>("key", new { publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) });
			if (CloudAccountService.Current.AccessToken != session || AppLock.BackgroundVersion != backgroundVersion)
				throw new InvalidOperationException(L.Get("DeviceConfirmAgain"));
			var action = approve ? "approve" : "deny";
			// The signature covers the request id, the challenge and the chosen action, which ties
			// it to this request and this decision.
			var payload = $"elratra-device-v1\nelratra-office\n{request.Id}\n{request.Challenge}\n{action}";
			// Produces a DER-encoded ECDSA signature over SHA-256 of the UTF-8 payload.
			var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256,
				DSASignatureFormat.Rfc3279DerSequence);
			await CallAsync<object>(action, new
			{
				code = request.Code,
				signature = Convert.ToBase64String(signature)
			});
		}
		finally { KeyGate.Release(); }
	}
}
