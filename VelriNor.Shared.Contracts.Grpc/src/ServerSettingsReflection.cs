#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelriNor.Shared.Contracts.Grpc {

/// <summary>Holder for reflection information generated from server_settings.proto</summary>
public static class ServerSettingsReflection {

  #region Descriptor
  /// <summary>
  /// Read-only entry point to the descriptor built below. Because the class has an explicit static
  /// constructor, the runtime runs that constructor before the first access to this property. A
  /// caller therefore receives the fully built descriptor and never the field's initial null,
  /// unless construction threw. In that case this access and every later one throws
  /// TypeInitializationException instead of returning a value. Callers cannot replace the
  /// descriptor, since there is no setter and the backing field is private.
  /// </summary>
  public static pbr::FileDescriptor Descriptor {
    // Returns the stored instance as is, with no lock and no lazy check. Neither is needed,
    // because the static constructor has already completed, once, by the time this getter can run.
    // Every caller in the process therefore gets the same FileDescriptor object, so descriptors
    // read here compare equal by reference.
    get { return descriptor; }
  }
  /// <summary>
  /// Backing store for Descriptor. Its only assignment in this class is in the static constructor,
  /// so it holds its default null until that constructor finishes and does not change afterwards.
  /// Any code added to this class that writes it again would change what every later read through
  /// Descriptor returns.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// Runs at most once per application domain, before the first use of any static member. Its two
  /// steps must stay in this order: the Base64 text becomes bytes first, and only then can those
  /// bytes be parsed into a descriptor. Nothing here catches exceptions from either step, such as
  /// one caused by malformed Base64 text. Any such exception escapes as a
  /// TypeInitializationException and leaves the class unusable for the rest of the process.
  /// </summary>
  static ServerSettingsReflection() {
    // The serialized descriptor is stored as Base64 text split into many short string literals,
    // and string.Concat joins them back with no separator. The split points carry no meaning, so
    // the pieces may be rewrapped as long as their characters and order stay the same.
    // Convert.FromBase64String then yields the raw bytes. It throws FormatException if any
    // character falls outside the Base64 alphabet or the padding at the end is wrong. Changing one
    // character by hand changes the decoded descriptor, so the text has to be replaced as a whole
    // rather than patched.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
      "ChVzZXJ2ZXJfc2V0dGluZ3MucHJvdG8SDmR2bWZvcnRyZXNzLnYxIhoKGEdl",
      "dFNlcnZlclNldHRpbmdzUmVxdWVzdCJMCg9OZXR3b3JrU2V0dGluZ3MSEwoL",
      "c2VydmVyX3BvcnQYASABKAUSEAoId2ViX3BvcnQYAiABKAUSEgoKYWdlbnRf",
      "aG9zdBgDIAEoCSJUChBTZWN1cml0eVNldHRpbmdzEiUKHWFjY2Vzc190b2tl",
      "bl9saWZldGltZV9taW51dGVzGAEgASgFEhkKEXdlYl9zZXNzaW9uX2hvdXJz",
      "GAIgASgFIncKDUFnZW50U2V0dGluZ3MSGwoTYXV0b191cGRhdGVfZW5hYmxl",
      "ZBgBIAEoCBIlCh11cGRhdGVfY2hlY2tfaW50ZXJ2YWxfbWludXRlcxgCIAEo",
      "BRIiChpkZXBsb3ltZW50X3RpbWVvdXRfbWludXRlcxgDIAEoBSJjChFSZXRl",
      "bnRpb25TZXR0aW5ncxIWCg5hdWRpdF9sb2dfZGF5cxgBIAEoBRIZChFjaGF0",
      "X2hpc3RvcnlfZGF5cxgCIAEoBRIbChNyZXNvbHZlZF9hbGVydF9kYXlzGAMg",
      "ASgFIiwKFE9yZ2FuaXphdGlvblNldHRpbmdzEhQKDGRpc3BsYXlfbmFtZRgB",
      "IAEoCSJJCg5CYWNrdXBTY2hlZHVsZRIPCgdlbmFibGVkGAEgASgIEhIKCmRh",
      "aWx5X3RpbWUYAiABKAkSEgoKa2VlcF9jb3VudBgDIAEoBSJuCg9DZXJ0aWZp",
      "Y2F0ZUluZm8SDwoHc3ViamVjdBgBIAEoCRILCgNwaW4YAiABKAkSEgoKdGh1",
      "bWJwcmludBgDIAEoCRIZChFub3RfYWZ0ZXJfdW5peF9tcxgEIAEoAxIOCgZz",
      "b3VyY2UYBSABKAkiiwIKDFNlY3VyaXR5SW5mbxIyCghzZXR0aW5ncxgBIAEo",
      "CzIgLmR2bWZvcnRyZXNzLnYxLlNlY3VyaXR5U2V0dGluZ3MSHwoXZW5yb2xs",
      "bWVudF90b2tlbl9tYXNrZWQYAiABKAkSKwojZW5yb2xsbWVudF90b2tlbl9y",
      "b3RhdGVkX2F0X3VuaXhfbXMYAyABKAMSOwoSYWN0aXZlX2NlcnRpZmljYXRl",
      "GAQgASgLMh8uZHZtZm9ydHJlc3MudjEuQ2VydGlmaWNhdGVJbmZvEjwKE3Bl",
      "bmRpbmdfY2VydGlmaWNhdGUYBSABKAsyHy5kdm1mb3J0cmVzcy52MS5DZXJ0",
      "aWZpY2F0ZUluZm8iqAIKDERhdGFiYXNlSW5mbxISCgpzaXplX2J5dGVzGAEg",
      "ASgDEhAKCGxvY2F0aW9uGAIgASgJEhYKDnNlcnZlcl92ZXJzaW9uGAMgASgJ",
      "EhkKEWJhY2t1cHNfZGlyZWN0b3J5GAQgASgJEh4KFmJhY2t1cF90b29sc19h",
      "dmFpbGFibGUYBSABKAgSGQoRYmFja3VwX3Rvb2xzX3BhdGgYBiABKAkSMAoI",
      "c2NoZWR1bGUYByABKAsyHi5kdm1mb3J0cmVzcy52MS5CYWNrdXBTY2hlZHVs",
      "ZRIeChZsYXN0X2JhY2t1cF9hdF91bml4X21zGAggASgDEhoKEmxhc3RfYmFj",
      "a3VwX3N0YXR1cxgJIAEoCRIWCg5yZXN0b3JlX3N0YXR1cxgKIAEoCSKDAQoN",
      "UmV0ZW50aW9uSW5mbxIzCghzZXR0aW5ncxgBIAEoCzIhLmR2bWZvcnRyZXNz",
      "LnYxLlJldGVudGlvblNldHRpbmdzEh8KF2xhc3RfY2xlYW51cF9hdF91bml4",
      "X21zGAIgASgDEhwKFGxhc3RfY2xlYW51cF9zdW1tYXJ5GAMgASgJIvwBChVT",
      "ZXJ2ZXJFbnZpcm9ubWVudEluZm8SGgoScnVubmluZ19hc19zZXJ2aWNlGAEg",
      "ASgIEhgKEGVudmlyb25tZW50X25hbWUYAiABKAkSGgoSc2V0dGluZ3NfZmls",
      "ZV9wYXRoGAMgASgJEhwKFHNldHRpbmdzX2ZpbGVfbG9hZGVkGAQgASgIEh0K",
      "FWFnZW50X3NldHVwX2F2YWlsYWJsZRgFIAEoCBIkChxhZ2VudF9zZXR1cF9i",
      "dWlsdF9hdF91bml4X21zGAYgASgDEhgKEHJlc3RhcnRfcmVxdWlyZWQYByAB",
      "KAgSFAoMYWN0aXZlX3BvcnRzGAggAygFIv8CChJTZXJ2ZXJTZXR0aW5nc0lu",
      "Zm8SMAoHbmV0d29yaxgBIAEoCzIfLmR2bWZvcnRyZXNzLnYxLk5ldHdvcmtT",
      "ZXR0aW5ncxIuCghzZWN1cml0eRgCIAEoCzIcLmR2bWZvcnRyZXNzLnYxLlNl",
      "Y3VyaXR5SW5mbxIuCghkYXRhYmFzZRgDIAEoCzIcLmR2bWZvcnRyZXNzLnYx",
      "LkRhdGFiYXNlSW5mbxItCgZhZ2VudHMYBCABKAsyHS5kdm1mb3J0cmVzcy52",
      "MS5BZ2VudFNldHRpbmdzEjAKCXJldGVudGlvbhgFIAEoCzIdLmR2bWZvcnRy",
      "ZXNzLnYxLlJldGVudGlvbkluZm8SOgoMb3JnYW5pemF0aW9uGAYgASgLMiQu",
      "ZHZtZm9ydHJlc3MudjEuT3JnYW5pemF0aW9uU2V0dGluZ3MSOgoLZW52aXJv",
      "bm1lbnQYByABKAsyJS5kdm1mb3J0cmVzcy52MS5TZXJ2ZXJFbnZpcm9ubWVu",
      "dEluZm8i8gIKG1VwZGF0ZVNlcnZlclNldHRpbmdzUmVxdWVzdBIwCgduZXR3",
      "b3JrGAEgASgLMh8uZHZtZm9ydHJlc3MudjEuTmV0d29ya1NldHRpbmdzEjIK",
      "CHNlY3VyaXR5GAIgASgLMiAuZHZtZm9ydHJlc3MudjEuU2VjdXJpdHlTZXR0",
      "aW5ncxItCgZhZ2VudHMYAyABKAsyHS5kdm1mb3J0cmVzcy52MS5BZ2VudFNl",
      "dHRpbmdzEjQKCXJldGVudGlvbhgEIAEoCzIhLmR2bWZvcnRyZXNzLnYxLlJl",
      "dGVudGlvblNldHRpbmdzEjoKDG9yZ2FuaXphdGlvbhgFIAEoCzIkLmR2bWZv",
      "cnRyZXNzLnYxLk9yZ2FuaXphdGlvblNldHRpbmdzEjcKD2JhY2t1cF9zY2hl",
      "ZHVsZRgGIAEoCzIeLmR2bWZvcnRyZXNzLnYxLkJhY2t1cFNjaGVkdWxlEhMK",
      "C3Jlc3RhcnRfbm93GAcgASgIIj0KDU9wZXJhdGlvblN0ZXASDAoEbmFtZRgB",
      "IAEoCRIOCgZzdGF0dXMYAiABKAkSDgoGZGV0YWlsGAMgASgJItIBChVTZXJ2",
      "ZXJPcGVyYXRpb25SZXN1bHQSDwoHc3VjY2VzcxgBIAEoCBIPCgdtZXNzYWdl",
      "GAIgASgJEiwKBXN0ZXBzGAMgAygLMh0uZHZtZm9ydHJlc3MudjEuT3BlcmF0",
      "aW9uU3RlcBIYChByZXN0YXJ0X3JlcXVpcmVkGAQgASgIEhkKEXJlc3RhcnRf",
      "c2NoZWR1bGVkGAUgASgIEjQKCHNldHRpbmdzGAYgASgLMiIuZHZtZm9ydHJl",
      "c3MudjEuU2VydmVyU2V0dGluZ3NJbmZvIi8KHFJvdGF0ZUVucm9sbG1lbnRU",
      "b2tlblJlcXVlc3QSDwoHY29uZmlybRgBIAEoCCJdCh5JbXBvcnRTZXJ2ZXJD",
      "ZXJ0aWZpY2F0ZVJlcXVlc3QSCwoDcGZ4GAEgASgMEhAKCHBhc3N3b3JkGAIg",
      "ASgJEhwKFGNvbmZpcm1fYWdlbnRzX3JlcGluGAMgASgIIh0KG1JlZ2VuZXJh",
      "dGVBZ2VudFNldHVwUmVxdWVzdCInChRSZXN0YXJ0U2VydmVyUmVxdWVzdBIP",
      "Cgdjb25maXJtGAEgASgIIhcKFUJhY2t1cERhdGFiYXNlUmVxdWVzdCIUChJM",
      "aXN0QmFja3Vwc1JlcXVlc3QiTwoKQmFja3VwRmlsZRIRCglmaWxlX25hbWUY",
      "ASABKAkSEgoKc2l6ZV9ieXRlcxgCIAEoAxIaChJjcmVhdGVkX2F0X3VuaXhf",
      "bXMYAyABKAMiQgoTTGlzdEJhY2t1cHNSZXNwb25zZRIrCgdiYWNrdXBzGAEg",
      "AygLMhouZHZtZm9ydHJlc3MudjEuQmFja3VwRmlsZSI8ChZSZXN0b3JlRGF0",
      "YWJhc2VSZXF1ZXN0EhEKCWZpbGVfbmFtZRgBIAEoCRIPCgdjb25maXJtGAIg",
      "ASgIIhgKFkdldE9yZ2FuaXphdGlvblJlcXVlc3QiKAoQT3JnYW5pemF0aW9u",
      "SW5mbxIUCgxkaXNwbGF5X25hbWUYASABKAkyhwgKFVNlcnZlclNldHRpbmdz",
      "U2VydmljZRJhChFHZXRTZXJ2ZXJTZXR0aW5ncxIoLmR2bWZvcnRyZXNzLnYx",
      "LkdldFNlcnZlclNldHRpbmdzUmVxdWVzdBoiLmR2bWZvcnRyZXNzLnYxLlNl",
      "cnZlclNldHRpbmdzSW5mbxJqChRVcGRhdGVTZXJ2ZXJTZXR0aW5ncxIrLmR2",
      "bWZvcnRyZXNzLnYxLlVwZGF0ZVNlcnZlclNldHRpbmdzUmVxdWVzdBolLmR2",
      "bWZvcnRyZXNzLnYxLlNlcnZlck9wZXJhdGlvblJlc3VsdBJsChVSb3RhdGVF",
      "bnJvbGxtZW50VG9rZW4SLC5kdm1mb3J0cmVzcy52MS5Sb3RhdGVFbnJvbGxt",
      "ZW50VG9rZW5SZXF1ZXN0GiUuZHZtZm9ydHJlc3MudjEuU2VydmVyT3BlcmF0",
      "aW9uUmVzdWx0EnAKF0ltcG9ydFNlcnZlckNlcnRpZmljYXRlEi4uZHZtZm9y",
      "dHJlc3MudjEuSW1wb3J0U2VydmVyQ2VydGlmaWNhdGVSZXF1ZXN0GiUuZHZt",
      "Zm9ydHJlc3MudjEuU2VydmVyT3BlcmF0aW9uUmVzdWx0EmoKFFJlZ2VuZXJh",
      "dGVBZ2VudFNldHVwEisuZHZtZm9ydHJlc3MudjEuUmVnZW5lcmF0ZUFnZW50",
      "U2V0dXBSZXF1ZXN0GiUuZHZtZm9ydHJlc3MudjEuU2VydmVyT3BlcmF0aW9u",
      "UmVzdWx0ElwKDVJlc3RhcnRTZXJ2ZXISJC5kdm1mb3J0cmVzcy52MS5SZXN0",
      "YXJ0U2VydmVyUmVxdWVzdBolLmR2bWZvcnRyZXNzLnYxLlNlcnZlck9wZXJh",
      "dGlvblJlc3VsdBJeCg5CYWNrdXBEYXRhYmFzZRIlLmR2bWZvcnRyZXNzLnYx",
      "LkJhY2t1cERhdGFiYXNlUmVxdWVzdBolLmR2bWZvcnRyZXNzLnYxLlNlcnZl",
      "ck9wZXJhdGlvblJlc3VsdBJWCgtMaXN0QmFja3VwcxIiLmR2bWZvcnRyZXNz",
      "LnYxLkxpc3RCYWNrdXBzUmVxdWVzdBojLmR2bWZvcnRyZXNzLnYxLkxpc3RC",
      "YWNrdXBzUmVzcG9uc2USYAoPUmVzdG9yZURhdGFiYXNlEiYuZHZtZm9ydHJl",
      "c3MudjEuUmVzdG9yZURhdGFiYXNlUmVxdWVzdBolLmR2bWZvcnRyZXNzLnYx",
      "LlNlcnZlck9wZXJhdGlvblJlc3VsdBJbCg9HZXRPcmdhbml6YXRpb24SJi5k",
      "dm1mb3J0cmVzcy52MS5HZXRPcmdhbml6YXRpb25SZXF1ZXN0GiAuZHZtZm9y",
      "dHJlc3MudjEuT3JnYW5pemF0aW9uSW5mb0IkqgIhRHZtRm9ydHJlc3MuU2hh",
      "cmVkLkNvbnRyYWN0cy5HcnBjYgZwcm90bzM="));
    // Parses the bytes into the descriptor, and the empty array supplies no other files as
    // dependencies. The outer GeneratedClrTypeInfo passes null for file-level enums and extensions
    // and lists 27 message entries. These are matched by position to the messages in the decoded
    // data, just as each entry's names are matched by position to that message's fields. For
    // example, "ServerPort", "WebPort" and "AgentHost" bind to NetworkSettings' first, second and
    // third fields, so reordering entries or names ties properties to the wrong fields. Five
    // entries pass null names, meaning no fields. Each entry's trailing nulls mean no oneofs,
    // nested enums, extensions or nested types.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.GetServerSettingsRequest), global::VelriNor.Shared.Contracts.Grpc.GetServerSettingsRequest.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.NetworkSettings), global::VelriNor.Shared.Contracts.Grpc.NetworkSettings.Parser, new[]{ "ServerPort", "WebPort", "AgentHost" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.SecuritySettings), global::VelriNor.Shared.Contracts.Grpc.SecuritySettings.Parser, new[]{ "AccessTokenLifetimeMinutes", "WebSessionHours" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.AgentSettings), global::VelriNor.Shared.Contracts.Grpc.AgentSettings.Parser, new[]{ "AutoUpdateEnabled", "UpdateCheckIntervalMinutes", "DeploymentTimeoutMinutes" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RetentionSettings), global::VelriNor.Shared.Contracts.Grpc.RetentionSettings.Parser, new[]{ "AuditLogDays", "ChatHistoryDays", "ResolvedAlertDays" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.OrganizationSettings), global::VelriNor.Shared.Contracts.Grpc.OrganizationSettings.Parser, new[]{ "DisplayName" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.BackupSchedule), global::VelriNor.Shared.Contracts.Grpc.BackupSchedule.Parser, new[]{ "Enabled", "DailyTime", "KeepCount" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CertificateInfo), global::VelriNor.Shared.Contracts.Grpc.CertificateInfo.Parser, new[]{ "Subject", "Pin", "Thumbprint", "NotAfterUnixMs", "Source" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.SecurityInfo), global::VelriNor.Shared.Contracts.Grpc.SecurityInfo.Parser, new[]{ "Settings", "EnrollmentTokenMasked", "EnrollmentTokenRotatedAtUnixMs", "ActiveCertificate", "PendingCertificate" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DatabaseInfo), global::VelriNor.Shared.Contracts.Grpc.DatabaseInfo.Parser, new[]{ "SizeBytes", "Location", "ServerVersion", "BackupsDirectory", "BackupToolsAvailable", "BackupToolsPath", "Schedule", "LastBackupAtUnixMs", "LastBackupStatus", "RestoreStatus" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RetentionInfo), global::VelriNor.Shared.Contracts.Grpc.RetentionInfo.Parser, new[]{ "Settings", "LastCleanupAtUnixMs", "LastCleanupSummary" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ServerEnvironmentInfo), global::VelriNor.Shared.Contracts.Grpc.ServerEnvironmentInfo.Parser, new[]{ "RunningAsService", "EnvironmentName", "SettingsFilePath", "SettingsFileLoaded", "AgentSetupAvailable", "AgentSetupBuiltAtUnixMs", "RestartRequired", "ActivePorts" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ServerSettingsInfo), global::VelriNor.Shared.Contracts.Grpc.ServerSettingsInfo.Parser, new[]{ "Network", "Security", "Database", "Agents", "Retention", "Organization", "Environment" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UpdateServerSettingsRequest), global::VelriNor.Shared.Contracts.Grpc.UpdateServerSettingsRequest.Parser, new[]{ "Network", "Security", "Agents", "Retention", "Organization", "BackupSchedule", "RestartNow" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.OperationStep), global::VelriNor.Shared.Contracts.Grpc.OperationStep.Parser, new[]{ "Name", "Status", "Detail" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ServerOperationResult), global::VelriNor.Shared.Contracts.Grpc.ServerOperationResult.Parser, new[]{ "Success", "Message", "Steps", "RestartRequired", "RestartScheduled", "Settings" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RotateEnrollmentTokenRequest), global::VelriNor.Shared.Contracts.Grpc.RotateEnrollmentTokenRequest.Parser, new[]{ "Confirm" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ImportServerCertificateRequest), global::VelriNor.Shared.Contracts.Grpc.ImportServerCertificateRequest.Parser, new[]{ "Pfx", "Password", "ConfirmAgentsRepin" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RegenerateAgentSetupRequest), global::VelriNor.Shared.Contracts.Grpc.RegenerateAgentSetupRequest.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RestartServerRequest), global::VelriNor.Shared.Contracts.Grpc.RestartServerRequest.Parser, new[]{ "Confirm" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.BackupDatabaseRequest), global::VelriNor.Shared.Contracts.Grpc.BackupDatabaseRequest.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListBackupsRequest), global::VelriNor.Shared.Contracts.Grpc.ListBackupsRequest.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.BackupFile), global::VelriNor.Shared.Contracts.Grpc.BackupFile.Parser, new[]{ "FileName", "SizeBytes", "CreatedAtUnixMs" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListBackupsResponse), global::VelriNor.Shared.Contracts.Grpc.ListBackupsResponse.Parser, new[]{ "Backups" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RestoreDatabaseRequest), global::VelriNor.Shared.Contracts.Grpc.RestoreDatabaseRequest.Parser, new[]{ "FileName", "Confirm" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.GetOrganizationRequest), global::VelriNor.Shared.Contracts.Grpc.GetOrganizationRequest.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.OrganizationInfo), global::VelriNor.Shared.Contracts.Grpc.OrganizationInfo.Parser, new[]{ "DisplayName" }, null, null, null, null)
        }));
  }
  #endregion

}

}
#endregion Designer generated code
