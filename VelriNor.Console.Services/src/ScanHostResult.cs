using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelriNor.Console.Services;

/// <summary>One reachable machine found by a network scan: address, resolved name, MAC address,
///  vendor, round-trip time and the open ports found.</summary>
public record ScanHostResult(
   string IpAddress,
   string? Hostname,
   string? MacAddress,
   string? Vendor,
   long RoundtripMs,
   IReadOnlyList<int> OpenPorts);
