/*
 * Maintains the table of capture devices, each looked up by its Type together with its DeviceId
 * rather than by database id. Callers can create, partially update or delete devices directly.
 * They can also merge in a discovery scan, which adds unseen devices as enabled and refreshes the
 * names of known ones.
 */
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RecorderService.Services
{
    public class DeviceService
    {
        private readonly RecorderDbContext _db;

        public DeviceService(RecorderDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Ordered by type, then by name within each type.
        /// </summary>
        public async Task<List<Device>> ListAsync()
        {
            return await _db.Devices
                .OrderBy(d => d.Type)
                .ThenBy(d => d.Name)
                .ToListAsync();
        }

        public async Task<Device?> GetAsync(int id)
        {
            return await _db.Devices.FindAsync(id);
        }

        /// <summary>
        /// Returns the first row matching both type and device id, or null.
        /// </summary>
        public async Task<Device?> GetByDeviceIdAsync(string type, string deviceId)
        {
            return await _db.Devices
                .FirstOrDefaultAsync(d => d.Type == type && d.DeviceId == deviceId);
        }

        /// <summary>
        /// IsEnabled defaults to true when the request leaves it null. No check for an existing
        /// type and device id is made here; CreateOrUpdateAsync does that first.
        /// </summary>
        public async Task<Device> CreateAsync(DeviceCreateRequest request)
        {
            var device = new Device
            {
                Type = request.Type,
                DeviceId = request.DeviceId,
                Name = request.Name,
                IsEnabled = request.IsEnabled ?? true,
            };
            _db.Devices.Add(device);
            await _db.SaveChangesAsync();

            return device;
        }

        /// <summary>
        /// Upsert keyed by type and device id. For an existing device only a non-null Name and
        /// IsEnabled are applied; otherwise a new device is created from the request.
        /// </summary>
        public async Task<Device> CreateOrUpdateAsync(DeviceCreateRequest request)
        {
            var existing = await GetByDeviceIdAsync(request.Type, request.DeviceId);
            if (existing is not null)
            {
                if (request.Name is not null) existing.Name = request.Name;
                if (request.IsEnabled.HasValue) existing.IsEnabled = request.IsEnabled.Value;
                await _db.SaveChangesAsync();
                return existing;
            }

            return await CreateAsync(request);
        }

        public async Task<Device?> UpdateAsync(int id, DeviceUpdateRequest request)
        {
            var device = await _db.Devices.FindAsync(id);
            if (device is null) return null;

            if (request.Name is not null) device.Name = request.Name;
            if (request.IsEnabled.HasValue) device.IsEnabled = request.IsEnabled.Value;

            await _db.SaveChangesAsync();
            return device;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            var device = await _db.Devices.FindAsync(id);
            if (device is null) return false;

            _db.Devices.Remove(device);
            await _db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Existing devices keep their IsEnabled value and get only a changed name written, and
        /// devices missing from the scan are left as they are. Each change is saved at once, so a
        /// repeated entry in the list finds the device just added and appears twice in the result.
        /// </summary>
        public async Task<List<Device>> SyncFromDiscoveryAsync(List<DiscoveredDevice> discovered)
        {
            var result = new List<Device>();

            foreach (var disc in discovered)
            {
                var existing = await GetByDeviceIdAsync(disc.Type, disc.DeviceId);
                if (existing is not null)
                {
                    // Skips the save when the name is unchanged.
                    if (existing.Name != disc.Name)
                    {
                        existing.Name = disc.Name;
                        await _db.SaveChangesAsync();
                    }
                    result.Add(existing);
                }
                else
                {
                    var device = new Device
                    {
                        Type = disc.Type,
                        DeviceId = disc.DeviceId,
                        Name = disc.Name,
                        IsEnabled = true,
                    };
                    _db.Devices.Add(device);
                    await _db.SaveChangesAsync();
                    result.Add(device);
                }
            }

            return result;
        }
    }
}
