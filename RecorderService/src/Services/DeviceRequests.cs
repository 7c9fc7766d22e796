/*
 * Request and result shapes for device operations: creating a device, partly updating one, and
 * reporting a device found by discovery.
 */
using RecorderService.Data;
using RecorderService.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace RecorderService.Services;

public record DeviceCreateRequest(
    string Type, string DeviceId, string Name, bool? IsEnabled = null);

public record DeviceUpdateRequest(
    string? Name = null, bool? IsEnabled = null);

public record DiscoveredDevice(
    string Type, string DeviceId, string Name);
