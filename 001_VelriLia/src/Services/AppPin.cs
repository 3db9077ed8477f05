/*
 * Keeps a six-digit device PIN as a salted PBKDF2-SHA256 hash in secure storage, along with
 * startup and background flags and a failure counter. LoadAsync fills the cached state and must
 * run before anything else, or the PIN reads as disabled. VerifyAsync and ConfigureAsync take the
 * same semaphore, so checks and changes never interleave. Every change goes through SaveAsync.
 * From the fifth wrong PIN in a row, each further wrong PIN forces a 30-second wait, and a correct
 * PIN resets the count.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VelriLia.Services;

public static class AppPin
{
	private const string Key = "elratra.device.pin.v1";
	/// <summary>
	/// A default State has an empty Hash, so Enabled is false until a PIN is configured or loaded.
	/// </summary>
	private static State _state = new();
	private static readonly SemaphoreSlim Gate = new(1, 1);
	public sealed record State
	{
		public string Salt { get; init; } = "";
		public string Hash { get; init; } = "";
		public bool Startup { get; init; } = true;
		public bool Background { get; init; } = true;
		public int Failures { get; init; }
		public DateTime RetryUtc { get; init; }
	}

	public static bool Enabled => _state.Hash.Length > 0;
	public static bool AtStartup => Enabled && _state.Startup;
	public static bool InBackground => Enabled && _state.Background;
	public static bool StartupOption => _state.Startup;
	public static bool BackgroundOption => _state.Background;

	/// <summary>
	/// A null PIN fails the pattern, so it counts as invalid rather than throwing.
	/// </summary>
	public static bool Valid(string pin) => pin is { Length: 6 } && pin.All(c => c is >= '0' and <= '9');

	/// <summary>
	/// Uses 210000 iterations and a 32-byte output, which LoadAsync checks after Base64 decoding.
	/// </summary>
	public static string Derive(string pin, byte[] salt) => Convert.ToBase64String(Rfc2898DeriveBytes
		.Pbkdf2(pin, salt, 210000, HashAlgorithmName.SHA256, 32));

	public static async Task LoadAsync()
	{
		var json = await SecureStorage.Default.GetAsync(Key);
		_state = json is null
			? new()
			: JsonSerializer.Deserialize<State>(json) ?? throw new InvalidOperationException("PIN settings unavailable");
		// A stored hash must decode to 32 bytes, its salt must also be 32 bytes, and at least one
		// flag must be set. These are the rules ConfigureCoreAsync enforces when writing;
		// malformed Base64 throws here too.
		if (_state.Hash.Length > 0 && (Convert.FromBase64String(_state.Hash).Length != 32
			|| Convert.FromBase64String(_state.Salt).Length != 32 || !_state.Startup && !_state.Background))
			throw new InvalidOperationException("PIN settings invalid");
	}

	private static async Task SaveAsync(State state)
	{
		// Storage is written before the cache is replaced, so a failed write leaves _state
		// unchanged.
		await SecureStorage.Default.SetAsync(Key, JsonSerializer.Serialize(state));
		_state = state;
	}

	public static async Task VerifyAsync(string pin)
	{
		await Gate.WaitAsync();
		try { await VerifyCoreAsync(pin); }
		finally { Gate.Release(); }
	}

	private static async Task VerifyCoreAsync(string pin)
	{
		if (!Enabled) throw new InvalidOperationException(L.Get("S0495"));
		// The remaining wait is rounded up, so 12.3 seconds left is reported as 13.
		if (_state.RetryUtc > DateTime.UtcNow)
			throw new InvalidOperationException(L.F("S1134", (int)Math.Ceiling(
				(_state.RetryUtc - DateTime.UtcNow).TotalSeconds)));
		// A badly formatted PIN counts as a failure without deriving anything. Derivation runs on
		// the thread pool because of its high iteration count.
		if (!Valid(pin) || !await Task.Run(() => CryptographicOperations.FixedTimeEquals(
			Convert.FromBase64String(Derive(pin, Convert.FromBase64String(_state.Salt))),
			Convert.FromBase64String(_state.Hash))))
		{
			var failures = _state.Failures + 1;
			var state = _state with
			{
				Failures = failures,
				RetryUtc = failures >= 5 ? DateTime.UtcNow.AddSeconds(30) : default
			};
			await SaveAsync(state);
			throw new InvalidOperationException(failures >= 5 ? L.Get("S0837") : L.Get("S0836"));
		}
		await SaveAsync(_state with { Failures = 0, RetryUtc = default });
	}

	public static async Task ConfigureAsync(string? current, string? next, bool enabled, bool startup, bool background)
	{
		await Gate.WaitAsync();
		try { await ConfigureCoreAsync(current, next, enabled, startup, background); }
		finally { Gate.Release(); }
	}

	private static async Task ConfigureCoreAsync(string? current, string? next, bool enabled, bool startup, bool background)
	{
		// Changing settings requires the current PIN whenever one is set. A null or wrong PIN
		// throws and is counted as a failure.
		if (Enabled) await VerifyCoreAsync(current!);
		if (!enabled)
		{
			// Disabling replaces everything with defaults, which clears the hash and failures and
			// sets both flags back to true.
			await SaveAsync(new());
			return;
		}
		if (!startup && !background) throw new InvalidOperationException(L.Get("S0303"));
		// If next is null, the existing salt and hash are kept, so only the flags change. The
		// check below rejects enabling when no PIN exists yet.
		var state = _state with { Startup = startup, Background = background };
		if (next is not null)
		{
			if (!Valid(next)) throw new InvalidOperationException(L.Get("S0187"));
			// Each new PIN gets a fresh random salt.
			var salt = RandomNumberGenerator.GetBytes(32);
			var hash = await Task.Run(() => Derive(next, salt));
			state = state with { Salt = Convert.ToBase64String(salt), Hash = hash };
		}
		if (state.Hash.Length == 0) throw new InvalidOperationException(L.Get("S0456"));
		await SaveAsync(state);
	}
}
