#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelriNor.Shared.Contracts.Grpc {

  /// <summary>Holder for reflection information generated from User.proto</summary>
  public static class UserReflection {

    #region Descriptor
    /// <summary>
    /// Entry point for reflection over the user contract: message types and services are reached
    /// through the returned FileDescriptor, not through this class. The C# runtime runs the static
    /// constructor before this getter is first used, so the value is already built when it is read.
    /// If that constructor throws, for example on bad Base64 or a mismatched type table, every
    /// later access raises TypeInitializationException instead of returning null.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // The getter has no locking and no lazy check. Thread safety comes from the runtime's
      // once-only, blocking static-constructor rule, so concurrent first callers wait and then all
      // see the same instance.
      get { return descriptor; }
    }
    /// <summary>
    /// Written exactly once, by the static constructor, and never reassigned afterwards. Keeping it
    /// private behind the getter stops other code from replacing the descriptor that the message
    /// types were bound to.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Order matters here: the bytes must exist before FromGeneratedCode can parse them. Reading
    /// AgentRegistryReflection.Descriptor inside the call also forces that class's own static
    /// constructor to finish first, so the dependency is fully built before this file links against
    /// it. A cycle of such static constructors between files would let one of them observe a null
    /// descriptor, so new imports need care.
    /// </summary>
    static UserReflection() {
      // string.Concat rebuilds one continuous Base64 string from the chunks. Where the chunks are
      // split has no effect on the result, but the joined text must stay valid Base64 with the
      // trailing padding intact. Any changed, dropped or reordered character makes
      // Convert.FromBase64String throw FormatException, or yields bytes the protobuf parser
      // rejects, and either failure surfaces as a TypeInitializationException on this class.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
        "Cgp1c2VyLnByb3RvEg5kdm1mb3J0cmVzcy52MRoUYWdlbnRfcmVnaXN0cnku",
        "cHJvdG8iEgoQTGlzdFVzZXJzUmVxdWVzdCI/ChFMaXN0VXNlcnNSZXNwb25z",
        "ZRIqCgV1c2VycxgBIAMoCzIbLmR2bWZvcnRyZXNzLnYxLlVzZXJTdW1tYXJ5",
        "IrUBCgtVc2VyU3VtbWFyeRIPCgd1c2VyX2lkGAEgASgJEg0KBWVtYWlsGAIg",
        "ASgJEhQKDGRpc3BsYXlfbmFtZRgDIAEoCRIRCglpc19hY3RpdmUYBCABKAgS",
        "EgoKcm9sZV9uYW1lcxgFIAMoCRIPCgdyb2xlX2lkGAYgASgJEhoKEmxhc3Rf",
        "bG9naW5fdW5peF9tcxgHIAEoAxIcChRtdXN0X2NoYW5nZV9wYXNzd29yZBgI",
        "IAEoCCISChBMaXN0Um9sZXNSZXF1ZXN0Ij8KEUxpc3RSb2xlc1Jlc3BvbnNl",
        "EioKBXJvbGVzGAEgAygLMhsuZHZtZm9ydHJlc3MudjEuUm9sZVN1bW1hcnki",
        "gwEKC1JvbGVTdW1tYXJ5Eg8KB3JvbGVfaWQYASABKAkSDAoEbmFtZRgCIAEo",
        "CRITCgtkZXNjcmlwdGlvbhgDIAEoCRISCgppc19idWlsdGluGAQgASgIEhIK",
        "CnVzZXJfY291bnQYBSABKAUSGAoQcGVybWlzc2lvbl9jb2RlcxgGIAMoCSKU",
        "AQoRQ3JlYXRlVXNlclJlcXVlc3QSDQoFZW1haWwYASABKAkSFAoMZGlzcGxh",
        "eV9uYW1lGAIgASgJEhAKCHBhc3N3b3JkGAMgASgJEg8KB3JvbGVfaWQYBCAB",
        "KAkSGQoRZ2VuZXJhdGVfcGFzc3dvcmQYBSABKAgSHAoUbXVzdF9jaGFuZ2Vf",
        "cGFzc3dvcmQYBiABKAgiQQoSQ3JlYXRlVXNlclJlc3BvbnNlEg8KB3VzZXJf",
        "aWQYASABKAkSGgoSdGVtcG9yYXJ5X3Bhc3N3b3JkGAIgASgJIikKFkxpc3RQ",
        "ZXJtaXNzaW9uc1JlcXVlc3QSDwoHcm9sZV9pZBgBIAEoCSJOChdMaXN0UGVy",
        "bWlzc2lvbnNSZXNwb25zZRIzCgtwZXJtaXNzaW9ucxgBIAMoCzIeLmR2bWZv",
        "cnRyZXNzLnYxLlBlcm1pc3Npb25JdGVtIi8KDlBlcm1pc3Npb25JdGVtEgwK",
        "BGNvZGUYASABKAkSDwoHZ3JhbnRlZBgCIAEoCCJVChhTZXRSb2xlUGVybWlz",
        "c2lvblJlcXVlc3QSDwoHcm9sZV9pZBgBIAEoCRIXCg9wZXJtaXNzaW9uX2Nv",
        "ZGUYAiABKAkSDwoHZ3JhbnRlZBgDIAEoCCIXChVHZXRDdXJyZW50VXNlclJl",
        "cXVlc3QifgoTQ3VycmVudFVzZXJSZXNwb25zZRIPCgd1c2VyX2lkGAEgASgJ",
        "Eg0KBWVtYWlsGAIgASgJEhQKDGRpc3BsYXlfbmFtZRgDIAEoCRIWCg5zZXJ2",
        "ZXJfdmVyc2lvbhgEIAEoCRIZChFvcmdhbml6YXRpb25fbmFtZRgFIAEoCSJH",
        "ChVDaGFuZ2VQYXNzd29yZFJlcXVlc3QSGAoQY3VycmVudF9wYXNzd29yZBgB",
        "IAEoCRIUCgxuZXdfcGFzc3dvcmQYAiABKAkiawoWQ2hhbmdlUGFzc3dvcmRS",
        "ZXNwb25zZRIUCgxhY2Nlc3NfdG9rZW4YASABKAkSFQoNcmVmcmVzaF90b2tl",
        "bhgCIAEoCRIkChxhY2Nlc3NfdG9rZW5fZXhwaXJlc191bml4X21zGAMgASgD",
        "Ih4KHExpc3RQZXJtaXNzaW9uQ2F0YWxvZ1JlcXVlc3QiXAodTGlzdFBlcm1p",
        "c3Npb25DYXRhbG9nUmVzcG9uc2USOwoLcGVybWlzc2lvbnMYASADKAsyJi5k",
        "dm1mb3J0cmVzcy52MS5QZXJtaXNzaW9uQ2F0YWxvZ0VudHJ5ImAKFlBlcm1p",
        "c3Npb25DYXRhbG9nRW50cnkSDAoEY29kZRgBIAEoCRINCgVncm91cBgCIAEo",
        "CRIUCgxkaXNwbGF5X25hbWUYAyABKAkSEwoLZGVzY3JpcHRpb24YBCABKAki",
        "UAoRQ3JlYXRlUm9sZVJlcXVlc3QSDAoEbmFtZRgBIAEoCRITCgtkZXNjcmlw",
        "dGlvbhgCIAEoCRIYChBwZXJtaXNzaW9uX2NvZGVzGAMgAygJIiEKDlJvbGVJ",
        "ZFJlc3BvbnNlEg8KB3JvbGVfaWQYASABKAkiRwoRVXBkYXRlUm9sZVJlcXVl",
        "c3QSDwoHcm9sZV9pZBgBIAEoCRIMCgRuYW1lGAIgASgJEhMKC2Rlc2NyaXB0",
        "aW9uGAMgASgJIjUKFER1cGxpY2F0ZVJvbGVSZXF1ZXN0Eg8KB3JvbGVfaWQY",
        "ASABKAkSDAoEbmFtZRgCIAEoCSIkChFEZWxldGVSb2xlUmVxdWVzdBIPCgdy",
        "b2xlX2lkGAEgASgJIkYKGVNldFJvbGVQZXJtaXNzaW9uc1JlcXVlc3QSDwoH",
        "cm9sZV9pZBgBIAEoCRIYChBwZXJtaXNzaW9uX2NvZGVzGAIgAygJIloKEVVw",
        "ZGF0ZVVzZXJSZXF1ZXN0Eg8KB3VzZXJfaWQYASABKAkSDQoFZW1haWwYAiAB",
        "KAkSFAoMZGlzcGxheV9uYW1lGAMgASgJEg8KB3JvbGVfaWQYBCABKAkiOQoV",
        "VXBkYXRlVXNlclJvbGVSZXF1ZXN0Eg8KB3VzZXJfaWQYASABKAkSDwoHcm9s",
        "ZV9pZBgCIAEoCSI3ChRTZXRVc2VyQWN0aXZlUmVxdWVzdBIPCgd1c2VyX2lk",
        "GAEgASgJEg4KBmFjdGl2ZRgCIAEoCCIrChhSZXNldFVzZXJQYXNzd29yZFJl",
        "cXVlc3QSDwoHdXNlcl9pZBgBIAEoCSI3ChlSZXNldFVzZXJQYXNzd29yZFJl",
        "c3BvbnNlEhoKEnRlbXBvcmFyeV9wYXNzd29yZBgBIAEoCSIkChFEZWxldGVV",
        "c2VyUmVxdWVzdBIPCgd1c2VyX2lkGAEgASgJMo0MCgtVc2VyU2VydmljZRJQ",
        "CglMaXN0VXNlcnMSIC5kdm1mb3J0cmVzcy52MS5MaXN0VXNlcnNSZXF1ZXN0",
        "GiEuZHZtZm9ydHJlc3MudjEuTGlzdFVzZXJzUmVzcG9uc2USUAoJTGlzdFJv",
        "bGVzEiAuZHZtZm9ydHJlc3MudjEuTGlzdFJvbGVzUmVxdWVzdBohLmR2bWZv",
        "cnRyZXNzLnYxLkxpc3RSb2xlc1Jlc3BvbnNlElMKCkNyZWF0ZVVzZXISIS5k",
        "dm1mb3J0cmVzcy52MS5DcmVhdGVVc2VyUmVxdWVzdBoiLmR2bWZvcnRyZXNz",
        "LnYxLkNyZWF0ZVVzZXJSZXNwb25zZRJiCg9MaXN0UGVybWlzc2lvbnMSJi5k",
        "dm1mb3J0cmVzcy52MS5MaXN0UGVybWlzc2lvbnNSZXF1ZXN0GicuZHZtZm9y",
        "dHJlc3MudjEuTGlzdFBlcm1pc3Npb25zUmVzcG9uc2USUgoRU2V0Um9sZVBl",
        "cm1pc3Npb24SKC5kdm1mb3J0cmVzcy52MS5TZXRSb2xlUGVybWlzc2lvblJl",
        "cXVlc3QaEy5kdm1mb3J0cmVzcy52MS5BY2sSXAoOR2V0Q3VycmVudFVzZXIS",
        "JS5kdm1mb3J0cmVzcy52MS5HZXRDdXJyZW50VXNlclJlcXVlc3QaIy5kdm1m",
        "b3J0cmVzcy52MS5DdXJyZW50VXNlclJlc3BvbnNlEl8KDkNoYW5nZVBhc3N3",
        "b3JkEiUuZHZtZm9ydHJlc3MudjEuQ2hhbmdlUGFzc3dvcmRSZXF1ZXN0GiYu",
        "ZHZtZm9ydHJlc3MudjEuQ2hhbmdlUGFzc3dvcmRSZXNwb25zZRJ0ChVMaXN0",
        "UGVybWlzc2lvbkNhdGFsb2cSLC5kdm1mb3J0cmVzcy52MS5MaXN0UGVybWlz",
        "c2lvbkNhdGFsb2dSZXF1ZXN0Gi0uZHZtZm9ydHJlc3MudjEuTGlzdFBlcm1p",
        "c3Npb25DYXRhbG9nUmVzcG9uc2USTwoKQ3JlYXRlUm9sZRIhLmR2bWZvcnRy",
        "ZXNzLnYxLkNyZWF0ZVJvbGVSZXF1ZXN0Gh4uZHZtZm9ydHJlc3MudjEuUm9s",
        "ZUlkUmVzcG9uc2USRAoKVXBkYXRlUm9sZRIhLmR2bWZvcnRyZXNzLnYxLlVw",
        "ZGF0ZVJvbGVSZXF1ZXN0GhMuZHZtZm9ydHJlc3MudjEuQWNrElUKDUR1cGxp",
        "Y2F0ZVJvbGUSJC5kdm1mb3J0cmVzcy52MS5EdXBsaWNhdGVSb2xlUmVxdWVz",
        "dBoeLmR2bWZvcnRyZXNzLnYxLlJvbGVJZFJlc3BvbnNlEkQKCkRlbGV0ZVJv",
        "bGUSIS5kdm1mb3J0cmVzcy52MS5EZWxldGVSb2xlUmVxdWVzdBoTLmR2bWZv",
        "cnRyZXNzLnYxLkFjaxJUChJTZXRSb2xlUGVybWlzc2lvbnMSKS5kdm1mb3J0",
        "cmVzcy52MS5TZXRSb2xlUGVybWlzc2lvbnNSZXF1ZXN0GhMuZHZtZm9ydHJl",
        "c3MudjEuQWNrEkQKClVwZGF0ZVVzZXISIS5kdm1mb3J0cmVzcy52MS5VcGRh",
        "dGVVc2VyUmVxdWVzdBoTLmR2bWZvcnRyZXNzLnYxLkFjaxJMCg5VcGRhdGVV",
        "c2VyUm9sZRIlLmR2bWZvcnRyZXNzLnYxLlVwZGF0ZVVzZXJSb2xlUmVxdWVz",
        "dBoTLmR2bWZvcnRyZXNzLnYxLkFjaxJKCg1TZXRVc2VyQWN0aXZlEiQuZHZt",
        "Zm9ydHJlc3MudjEuU2V0VXNlckFjdGl2ZVJlcXVlc3QaEy5kdm1mb3J0cmVz",
        "cy52MS5BY2sSaAoRUmVzZXRVc2VyUGFzc3dvcmQSKC5kdm1mb3J0cmVzcy52",
        "MS5SZXNldFVzZXJQYXNzd29yZFJlcXVlc3QaKS5kdm1mb3J0cmVzcy52MS5S",
        "ZXNldFVzZXJQYXNzd29yZFJlc3BvbnNlEkQKCkRlbGV0ZVVzZXISIS5kdm1m",
        "b3J0cmVzcy52MS5EZWxldGVVc2VyUmVxdWVzdBoTLmR2bWZvcnRyZXNzLnYx",
        "LkFja0IkqgIhRHZtRm9ydHJlc3MuU2hhcmVkLkNvbnRyYWN0cy5HcnBjYgZw",
        "cm90bzM="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::VelriNor.Shared.Contracts.Grpc.AgentRegistryReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListUsersRequest), global::VelriNor.Shared.Contracts.Grpc.ListUsersRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListUsersResponse), global::VelriNor.Shared.Contracts.Grpc.ListUsersResponse.Parser, new[]{ "Users" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UserSummary), global::VelriNor.Shared.Contracts.Grpc.UserSummary.Parser, new[]{ "UserId", "Email", "DisplayName", "IsActive", "RoleNames", "RoleId", "LastLoginUnixMs", "MustChangePassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListRolesRequest), global::VelriNor.Shared.Contracts.Grpc.ListRolesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListRolesResponse), global::VelriNor.Shared.Contracts.Grpc.ListRolesResponse.Parser, new[]{ "Roles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RoleSummary), global::VelriNor.Shared.Contracts.Grpc.RoleSummary.Parser, new[]{ "RoleId", "Name", "Description", "IsBuiltin", "UserCount", "PermissionCodes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CreateUserRequest), global::VelriNor.Shared.Contracts.Grpc.CreateUserRequest.Parser, new[]{ "Email", "DisplayName", "Password", "RoleId", "GeneratePassword", "MustChangePassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CreateUserResponse), global::VelriNor.Shared.Contracts.Grpc.CreateUserResponse.Parser, new[]{ "UserId", "TemporaryPassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListPermissionsRequest), global::VelriNor.Shared.Contracts.Grpc.ListPermissionsRequest.Parser, new[]{ "RoleId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListPermissionsResponse), global::VelriNor.Shared.Contracts.Grpc.ListPermissionsResponse.Parser, new[]{ "Permissions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.PermissionItem), global::VelriNor.Shared.Contracts.Grpc.PermissionItem.Parser, new[]{ "Code", "Granted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.SetRolePermissionRequest), global::VelriNor.Shared.Contracts.Grpc.SetRolePermissionRequest.Parser, new[]{ "RoleId", "PermissionCode", "Granted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.GetCurrentUserRequest), global::VelriNor.Shared.Contracts.Grpc.GetCurrentUserRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CurrentUserResponse), global::VelriNor.Shared.Contracts.Grpc.CurrentUserResponse.Parser, new[]{ "UserId", "Email", "DisplayName", "ServerVersion", "OrganizationName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ChangePasswordRequest), global::VelriNor.Shared.Contracts.Grpc.ChangePasswordRequest.Parser, new[]{ "CurrentPassword", "NewPassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ChangePasswordResponse), global::VelriNor.Shared.Contracts.Grpc.ChangePasswordResponse.Parser, new[]{ "AccessToken", "RefreshToken", "AccessTokenExpiresUnixMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListPermissionCatalogRequest), global::VelriNor.Shared.Contracts.Grpc.ListPermissionCatalogRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListPermissionCatalogResponse), global::VelriNor.Shared.Contracts.Grpc.ListPermissionCatalogResponse.Parser, new[]{ "Permissions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.PermissionCatalogEntry), global::VelriNor.Shared.Contracts.Grpc.PermissionCatalogEntry.Parser, new[]{ "Code", "Group", "DisplayName", "Description" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CreateRoleRequest), global::VelriNor.Shared.Contracts.Grpc.CreateRoleRequest.Parser, new[]{ "Name", "Description", "PermissionCodes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RoleIdResponse), global::VelriNor.Shared.Contracts.Grpc.RoleIdResponse.Parser, new[]{ "RoleId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UpdateRoleRequest), global::VelriNor.Shared.Contracts.Grpc.UpdateRoleRequest.Parser, new[]{ "RoleId", "Name", "Description" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DuplicateRoleRequest), global::VelriNor.Shared.Contracts.Grpc.DuplicateRoleRequest.Parser, new[]{ "RoleId", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeleteRoleRequest), global::VelriNor.Shared.Contracts.Grpc.DeleteRoleRequest.Parser, new[]{ "RoleId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.SetRolePermissionsRequest), global::VelriNor.Shared.Contracts.Grpc.SetRolePermissionsRequest.Parser, new[]{ "RoleId", "PermissionCodes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UpdateUserRequest), global::VelriNor.Shared.Contracts.Grpc.UpdateUserRequest.Parser, new[]{ "UserId", "Email", "DisplayName", "RoleId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UpdateUserRoleRequest), global::VelriNor.Shared.Contracts.Grpc.UpdateUserRoleRequest.Parser, new[]{ "UserId", "RoleId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.SetUserActiveRequest), global::VelriNor.Shared.Contracts.Grpc.SetUserActiveRequest.Parser, new[]{ "UserId", "Active" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ResetUserPasswordRequest), global::VelriNor.Shared.Contracts.Grpc.ResetUserPasswordRequest.Parser, new[]{ "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ResetUserPasswordResponse), global::VelriNor.Shared.Contracts.Grpc.ResetUserPasswordResponse.Parser, new[]{ "TemporaryPassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeleteUserRequest), global::VelriNor.Shared.Contracts.Grpc.DeleteUserRequest.Parser, new[]{ "UserId" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
#endregion Designer generated code
