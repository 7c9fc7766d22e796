/*
 * Reads and edits recording profiles and the devices linked to them, through an Entity Framework
 * context given at construction. Read methods eager-load each profile's link rows with their
 * devices, and every write saves at once. In create and update requests, null fields mean "use the
 * default" or "leave unchanged". A request that marks a profile default first clears the flag on
 * all stored profiles. Device links are upserted by profile and device id, with per-link settings
 * kept as a JSON string.
 */
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;

namespace RecorderService.Services;

public class ProfileService
{
    private readonly RecorderDbContext _db;

    public ProfileService(RecorderDbContext db) => _db = db;

    /// <summary>
    /// Loads the link rows and their devices so callers can read a profile's devices without more
    /// queries; the list is ordered by name.
    /// </summary>
    public async Task<List<Profile>> ListAsync() =>
        await _db.Profiles
            .Include(p => p.ProfileDevices)
                .ThenInclude(pd => pd.Device)
            .OrderBy(p => p.Name)
            .ToListAsync();

    public async Task<Profile?> GetAsync(int id) =>
        await _db.Profiles
            .Include(p => p.ProfileDevices)
                .ThenInclude(pd => pd.Device)
            .FirstOrDefaultAsync(p => p.Id == id);

    /// <summary>
    /// Returns null when no profile is flagged; if more than one is flagged, which one comes back
    /// is not fixed, since the query has no ordering.
    /// </summary>
    public async Task<Profile?> GetDefaultAsync() =>
        await _db.Profiles
            .Include(p => p.ProfileDevices)
                .ThenInclude(pd => pd.Device)
            .FirstOrDefaultAsync(p => p.IsDefault);

    public async Task<Profile> CreateAsync(ProfileCreateRequest request)
    {
        // If this profile is set as default, clear other defaults
        if (request.IsDefault == true)
        {
            // ClearDefaultAsync saves on its own, so the other profiles lose the flag in a
            // separate save before the new profile is added.
            await ClearDefaultAsync();
        }

        // Defaults for omitted fields: processing while recording and compression are off, the
        // derived outputs and original storage are on, chunks are 300 seconds, and both
        // auto-merges are on.
        var profile = new Profile
        {
            Name = request.Name,
            Description = request.Description,
            IsDefault = request.IsDefault ?? false,
            ProcessWhileRecording = request.ProcessWhileRecording ?? false,
            CreateOneFpsVersion = request.CreateOneFpsVersion ?? true,
            Create32xSpeedup = request.Create32xSpeedup ?? true,
            CreateWaveform = request.CreateWaveform ?? true,
            StoreOriginal = request.StoreOriginal ?? true,
            CompressRecording = request.CompressRecording ?? false,
            ChunkDurationSeconds = request.ChunkDurationSeconds ?? 300,
            AutoMergeOverlay = request.AutoMergeOverlay ?? true,
            AutoMergeAudio = request.AutoMergeAudio ?? true
        };

        _db.Profiles.Add(profile);
        await _db.SaveChangesAsync();
        return profile;
    }

    public async Task<Profile?> UpdateAsync(int id, ProfileUpdateRequest request)
    {
        // Unlike GetAsync, this loads the profile without its device links.
        var profile = await _db.Profiles.FindAsync(id);
        if (profile == null) return null;

        if (request.Name != null) profile.Name = request.Name;
        if (request.Description != null) profile.Description = request.Description;

        if (request.IsDefault.HasValue)
        {
            if (request.IsDefault.Value)
            {
                // The save inside ClearDefaultAsync also writes the name and description edits
                // made above. If this profile was already default, it is cleared there too and set
                // back to true below, and the final save stores true.
                await ClearDefaultAsync();
            }
            profile.IsDefault = request.IsDefault.Value;
        }

        // Each setting is copied only when supplied; for example, a request with only
        // ChunkDurationSeconds = 600 changes just that field.
        if (request.ProcessWhileRecording.HasValue)
            profile.ProcessWhileRecording = request.ProcessWhileRecording.Value;
        if (request.CreateOneFpsVersion.HasValue)
            profile.CreateOneFpsVersion = request.CreateOneFpsVersion.Value;
        if (request.Create32xSpeedup.HasValue)
            profile.Create32xSpeedup = request.Create32xSpeedup.Value;
        if (request.CreateWaveform.HasValue)
            profile.CreateWaveform = request.CreateWaveform.Value;
        if (request.StoreOriginal.HasValue)
            profile.StoreOriginal = request.StoreOriginal.Value;
        if (request.CompressRecording.HasValue)
            profile.CompressRecording = request.CompressRecording.Value;
        if (request.ChunkDurationSeconds.HasValue)
            profile.ChunkDurationSeconds = request.ChunkDurationSeconds.Value;
        if (request.AutoMergeOverlay.HasValue)
            profile.AutoMergeOverlay = request.AutoMergeOverlay.Value;
        if (request.AutoMergeAudio.HasValue)
            profile.AutoMergeAudio = request.AutoMergeAudio.Value;

        await _db.SaveChangesAsync();
        return profile;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var profile = await _db.Profiles.FindAsync(id);
        // An unknown id returns false without saving.
        if (profile == null) return false;
        _db.Profiles.Remove(profile);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> AddDeviceAsync(int profileId, int deviceId, object? config = null)
    {
        var profile = await _db.Profiles.FindAsync(profileId);
        var device = await _db.Devices.FindAsync(deviceId);
        // Both ids must exist; a missing profile or device returns false and nothing is written.
        if (profile == null || device == null) return false;

        var existing = await _db.ProfileDevices
            .FirstOrDefaultAsync(pd => pd.ProfileId == profileId && pd.DeviceId == deviceId);

        // The config is serialized with default System.Text.Json options, so new { Fps = 30 } is
        // stored as {"Fps":30}; no config means null.
        var configJson = config != null
            ? System.Text.Json.JsonSerializer.Serialize(config)
            : null;

        if (existing != null)
        {
            // An existing link is overwritten, not duplicated, and calling without a config clears
            // its stored settings.
            existing.Config = configJson;
            await _db.SaveChangesAsync();
            return true;
        }

        _db.ProfileDevices.Add(new ProfileDevice
        {
            ProfileId = profileId,
            DeviceId = deviceId,
            Config = configJson
        });
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> RemoveDeviceAsync(int profileId, int deviceId)
    {
        // Matches on the pair of ids; a missing link returns false, and neither the profile row
        // nor the device row is touched.
        var pd = await _db.ProfileDevices
            .FirstOrDefaultAsync(p => p.ProfileId == profileId && p.DeviceId == deviceId);
        if (pd == null) return false;

        _db.ProfileDevices.Remove(pd);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> UpdateDeviceConfigAsync(int profileId, int deviceId, object config)
    {
        var pd = await _db.ProfileDevices
            .FirstOrDefaultAsync(p => p.ProfileId == profileId && p.DeviceId == deviceId);
        if (pd == null) return false;

        // Replaces the whole stored JSON rather than merging with the old value; a null config
        // stores null.
        pd.Config = config != null
            ? System.Text.Json.JsonSerializer.Serialize(config)
            : null;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Clears the flag on every stored profile and saves immediately, so any other pending edits on
    /// tracked entities are saved with it.
    /// </summary>
    private async Task ClearDefaultAsync()
    {
        var defaults = await _db.Profiles.Where(p => p.IsDefault).ToListAsync();
        foreach (var p in defaults)
            p.IsDefault = false;
        await _db.SaveChangesAsync();
    }
}

/// <summary>
/// Unset fields take the defaults CreateAsync gives them.
/// </summary>
public record ProfileCreateRequest(
    string Name,
    string? Description = null,
    bool? IsDefault = null,
    bool? ProcessWhileRecording = null,
    bool? CreateOneFpsVersion = null,
    bool? Create32xSpeedup = null,
    bool? CreateWaveform = null,
    bool? StoreOriginal = null,
    bool? CompressRecording = null,
    int? ChunkDurationSeconds = null,
    bool? AutoMergeOverlay = null,
    bool? AutoMergeAudio = null);

/// <summary>
/// Null fields leave the stored values unchanged.
/// </summary>
public record ProfileUpdateRequest(
    string? Name = null,
    string? Description = null,
    bool? IsDefault = null,
    bool? ProcessWhileRecording = null,
    bool? CreateOneFpsVersion = null,
    bool? Create32xSpeedup = null,
    bool? CreateWaveform = null,
    bool? StoreOriginal = null,
    bool? CompressRecording = null,
    int? ChunkDurationSeconds = null,
    bool? AutoMergeOverlay = null,
    bool? AutoMergeAudio = null);
