/*
 * Resolves typed settings from database rows that override defaults, falling back to the
 * configuration section "Defaults". Stored rows are loaded once into a cached dictionary. SetAsync
 * and ResetAsync write under the same semaphore and clear that cache, so the next read reloads it.
 * Secrets are encrypted on write, decrypted on read and never take a configuration default. Each
 * method that takes a key first checks it with Require.
 */
using System.Security.Cryptography;
using System.Text.Json;

using Curator.Data;
using Curator.Domain.Settings;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Settings;

/// <summary>
/// Settings service: stored overrides are loaded once and cached, settings can be changed while the server is
/// running. Overrides are stored in the database (secrets are encrypted with the ASP.NET Core data
/// protection); defaults come from the configuration section "Defaults".
/// </summary>
public class SettingsService : ISettings
{
	private readonly IServiceScopeFactory scopeFactory;
	private readonly IConfiguration configuration;
	private readonly ILogger<SettingsService> logger;
	private readonly IDataProtector protector;
	/// <summary>
	/// A single-permit semaphore that serialises writes with cache loads.
	/// </summary>
	private readonly SemaphoreSlim writeLock = new(1, 1);
	/// <summary>
	/// Null means not yet loaded or invalidated by a write. It is volatile so that readers on other
	/// threads see the reset.
	/// </summary>
	private volatile IReadOnlyDictionary<String, Setting>? overrides;

	public SettingsService(IServiceScopeFactory scopeFactory, IConfiguration configuration,
		IDataProtectionProvider dataProtectionProvider, ILogger<SettingsService> logger)
	{
		this.scopeFactory = scopeFactory;
		this.configuration = configuration;
		this.logger = logger;
		// The purpose string isolates these ciphertexts; changing it would make every stored
		// secret fail to decrypt, and Resolve would then treat them as not set.
		this.protector = dataProtectionProvider.CreateProtector("Curator.Settings.Secrets");
	}

	/// <summary>
	/// Loaded under the write lock, so a write's reset can never land between a load and its caching
	/// and leave the pre-write table cached.
	/// </summary>
	private IReadOnlyDictionary<String, Setting> Overrides
	{
		get
		{
			if (overrides is { } cached)
				return cached;
			writeLock.Wait();
			try
			{
				// The check is repeated under the lock because another thread may have loaded the
				// table while this one waited.
				return overrides ??= LoadOverrides();
			}
			finally
			{
				writeLock.Release();
			}
		}
	}

	/// <inheritdoc />
	public T? Get<T>(String key)
	{
		var definition = Require(key);
		// An exact type match is required, with no conversion. For example, Get<Int64> on an Int32
		// setting throws, and so does Get<Int32?>, because typeof(Int32?) differs from Int32.
		if (typeof(T) != definition.ClrType)
			throw new InvalidOperationException($"Setting '{key}' is a {definition.ClrType.Name}, not a {typeof(T).Name}.");
		return (T?)Resolve(definition).Value;
	}

	/// <inheritdoc />
	public Boolean IsSet(String key) => HasValue(Resolve(Require(key)).Value);

	/// <inheritdoc />
	public IReadOnlyList<SettingState> Describe() =>
		SettingKeys.All.Select(definition =>
		{
			// UpdatedAt and UpdatedBy come only from a stored row, so they are null for defaults.
			// A secret that fails to decrypt shows IsOverridden true but IsSet false.
			var (value, overridden) = Resolve(definition);
			Overrides.TryGetValue(definition.Key, out var stored);
			return new SettingState(definition, value, GetDefault(definition), overridden, HasValue(value),
				stored?.UpdatedAt, stored?.UpdatedBy);
		}).ToList();

	/// <inheritdoc />
	public async Task SetAsync(IReadOnlyDictionary<String, JsonElement> values, String updatedBy,
		CancellationToken cancellationToken)
	{
		// Validate everything before touching the database
		var parsed = values.Select(pair =>
		{
			// ToList forces this parsing now. If the Select stayed lazy, an unknown key or bad
			// value would surface inside the loop, after the database query.
			var definition = Require(pair.Key);
			return (Definition: definition, Value: definition.Parse(pair.Value));
		}).ToList();

		await writeLock.WaitAsync(cancellationToken);
		try
		{
			using var scope = scopeFactory.CreateScope();
			var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();

			var keys = parsed.Select(item => item.Definition.Key).ToList();
			// One query loads the rows that already exist for the submitted keys. These are
			// tracked and updated in place, while missing keys get new rows.
			var existing = await db.Settings.Where(setting => keys.Contains(setting.Key))
				.ToDictionaryAsync(setting => setting.Key, cancellationToken);
			var now = DateTime.UtcNow;

			foreach (var (definition, value) in parsed)
			{
				if (!existing.TryGetValue(definition.Key, out var setting))
				{
					setting = new Setting { Key = definition.Key };
					db.Settings.Add(setting);
				}

				// Secrets are stored as protected ciphertext of the string. Other values are
				// stored as JSON serialised with ClrType, so Resolve can deserialise them with the
				// same type.
				setting.Value = definition.IsSecret
					? protector.Protect((String)value)
					: JsonSerializer.Serialize(value, definition.ClrType);
				setting.IsSecret = definition.IsSecret;
				setting.UpdatedBy = updatedBy;
				// The whole batch shares one timestamp.
				setting.UpdatedAt = now;
			}

			// A single SaveChanges call commits the batch together.
			await db.SaveChangesAsync(cancellationToken);
			logger.LogInformation("Settings updated by {UpdatedBy}: {Keys}.", updatedBy, String.Join(", ", keys));
		}
		finally
		{
			// The cache is cleared even when saving fails or is cancelled, forcing the next read
			// to reload from the database.
			overrides = null;
			writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task ResetAsync(String key, String updatedBy, CancellationToken cancellationToken)
	{
		var definition = Require(key);

		await writeLock.WaitAsync(cancellationToken);
		try
		{
			using var scope = scopeFactory.CreateScope();
			var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
			// Deletes directly in the database without loading the row. removed is 0 when the key
			// already had no row; then nothing is logged, but the cache is still cleared.
			var removed = await db.Settings.Where(setting => setting.Key == definition.Key)
				.ExecuteDeleteAsync(cancellationToken);
			if (removed > 0)
				logger.LogInformation("Setting {Key} reset to default by {UpdatedBy}.", definition.Key, updatedBy);
		}
		finally
		{
			overrides = null;
			writeLock.Release();
		}
	}

	private static SettingDefinition Require(String key) =>
		SettingKeys.Find(key) ?? throw new SettingValidationException(key, "unknown setting");

	private (Object? Value, Boolean Overridden) Resolve(SettingDefinition definition)
	{
		// Overridden is true whenever a row exists, even if its secret cannot be decrypted.
		if (Overrides.TryGetValue(definition.Key, out var stored))
		{
			if (!definition.IsSecret)
				return (JsonSerializer.Deserialize(stored.Value, definition.ClrType), true);
			try
			{
				return (protector.Unprotect(stored.Value), true);
			}
			catch (CryptographicException exception)
			{
				// Ciphertext the protector cannot unprotect is reported as null rather than
				// failing the whole read.
				logger.LogWarning(exception, "Secret setting {Key} cannot be decrypted and is treated as not set.", definition.Key);
				return (null, true);
			}
		}

		return (GetDefault(definition), false);
	}

	private Object? GetDefault(SettingDefinition definition)
	{
		// Secrets never fall back to configuration.
		if (definition.IsSecret)
			return null;
		var section = configuration.GetSection("Defaults").GetSection(definition.Key);
		// A missing string list becomes an empty array, which HasValue reports as not set. Other
		// types yield null when the key is absent.
		return definition.Type == SettingType.StringList
			? section.Get<String[]>() ?? Array.Empty<String>()
			: section.Get(definition.ClrType);
	}

	/// <summary>
	/// Examples: "  " gives false, an empty array gives false, while 0 or false give true.
	/// </summary>
	private static Boolean HasValue(Object? value) => value switch
	{
		null => false,
		String text => !String.IsNullOrWhiteSpace(text),
		String[] list => list.Length > 0,
		_ => true
	};

	private IReadOnlyDictionary<String, Setting> LoadOverrides()
	{
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
		// The rows outlive this scope in the cache, so they are loaded untracked. Keys are matched
		// by ordinal, case-sensitive comparison.
		return db.Settings.AsNoTracking().ToDictionary(setting => setting.Key, StringComparer.Ordinal);
	}
}
