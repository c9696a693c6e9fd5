/*
 * Stores each user's preferences as string keys mapped to JSON values, with every query filtered
 * by the current user's Id. The GET endpoint reads all rows and turns each stored raw JSON text
 * back into an element. The bulk PUT replaces the whole set, the keyed PUT adds or updates one
 * entry, and DELETE removes one. Validate checks key and value size before any database work
 * happens.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Users;
using Curator.Server.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Curator.Server.Controllers;

[ApiController]
[Route("api/me/preferences")]
public class MePreferencesController : ControllerBase {
	/// <summary>
	/// Bulk PUT checks this against the request's entry count. Keyed PUT checks it against stored
	/// rows, and only when it is adding a new key.
	/// </summary>
	private const int MaxPreferences = 100;
	/// <summary>
	/// Counted in characters of the raw JSON text, not in bytes.
	/// </summary>
	private const int MaxValueLength = 16 * 1024;
	private readonly CuratorDbContext _db;
	private readonly CurrentUser _currentUser;

	public MePreferencesController(CuratorDbContext _db, CurrentUser _currentUser) {
		this._db = _db;
		this._currentUser = _currentUser;
	}

	[HttpGet]
	public async Task<ActionResult<Dictionary<string, JsonElement>>> Get(CancellationToken cancellationToken) {
		var preferences = await _db.UserPreferences.Where(preference => preference.UserId == _currentUser.Id).ToListAsync(cancellationToken);
		// Clone gives each element its own copy of the data, separate from the JsonDocument it was
		// parsed from.
		return preferences.ToDictionary(preference => preference.Key, preference => JsonDocument.Parse(preference.Value).RootElement.Clone());
	}

	[HttpPut]
	[ProducesResponseType<Dictionary<string, JsonElement>>(StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	public async Task<ActionResult<Dictionary<string, JsonElement>>> Put([FromBody] Dictionary<string, JsonElement> preferences, CancellationToken cancellationToken) {
		if (preferences.Count > MaxPreferences)
			throw new HttpException(400, $"At most {MaxPreferences} preferences.");
		foreach (var (key, value) in preferences)
			Validate(key, value);
		var userId = _currentUser.Id;
		var existing = await _db.UserPreferences.Where(preference => preference.UserId == userId).ToListAsync(cancellationToken);
		// Stored keys missing from the request are deleted, so an empty body clears every
		// preference.
		_db.UserPreferences.RemoveRange(existing.Where(preference => !preferences.ContainsKey(preference.Key)));
		foreach (var (key, value) in preferences) {
			// Reusing the row loaded above makes this an update instead of a second insert for the
			// same key.
			var preference = existing.FirstOrDefault(preference => preference.Key == key);
			if (preference == null) {
				preference = new UserPreference {
					UserId = userId,
					Key = key
				};
				_db.UserPreferences.Add(preference);
			}

			// The JSON text is stored exactly as sent, including its whitespace.
			preference.Value = value.GetRawText();
		}

		await _db.SaveChangesAsync(cancellationToken);
		// Reads back after saving, so the response shows what is now stored.
		return await Get(cancellationToken);
	}

	[HttpPut("{key}")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	public async Task<IActionResult> PutKey(string key, [FromBody] JsonElement value, CancellationToken cancellationToken) {
		Validate(key, value);
		var userId = _currentUser.Id;
		var preference = await _db.UserPreferences.FirstOrDefaultAsync(preference => preference.UserId == userId && preference.Key == key, cancellationToken);
		if (preference == null) {
			// Updating an existing key skips this count, so it still succeeds when the user is
			// already at the limit.
			var count = await _db.UserPreferences.CountAsync(preference => preference.UserId == userId, cancellationToken);
			if (count >= MaxPreferences)
				throw new HttpException(400, $"At most {MaxPreferences} preferences.");
			preference = new UserPreference {
				UserId = userId,
				Key = key
			};
			_db.UserPreferences.Add(preference);
		}

		preference.Value = value.GetRawText();
		await _db.SaveChangesAsync(cancellationToken);
		return NoContent();
	}

	[HttpDelete("{key}")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	public async Task<IActionResult> DeleteKey(string key, CancellationToken cancellationToken) {
		var userId = _currentUser.Id;
		// ExecuteDeleteAsync runs at once without SaveChangesAsync, and a key that does not exist
		// still returns 204.
		await _db.UserPreferences.Where(preference => preference.UserId == userId && preference.Key == key).ExecuteDeleteAsync(cancellationToken);
		return NoContent();
	}

	private static void Validate(string key, JsonElement value) {
		// A key made only of spaces fails the IsNullOrWhiteSpace check.
		if (string.IsNullOrWhiteSpace(key) || key.Length > UserPreference.KeyMaxLength)
			throw new HttpException(400, $"Preference keys must be 1-{UserPreference.KeyMaxLength} characters.");
		if (value.GetRawText().Length > MaxValueLength)
			throw new HttpException(400, $"Preference '{key}' exceeds {MaxValueLength} characters.");
	}
}
