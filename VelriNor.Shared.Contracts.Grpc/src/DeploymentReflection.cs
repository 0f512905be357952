#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace VelriNor.Shared.Contracts.Grpc {

  /// <summary>Holder for reflection information generated from deployment.proto</summary>
  public static partial class DeploymentReflection {

    #region Descriptor
    /// <summary>File descriptor for deployment.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static DeploymentReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChBkZXBsb3ltZW50LnByb3RvEg5kdm1mb3J0cmVzcy52MRoUYWdlbnRfcmVn",
            "aXN0cnkucHJvdG8iQwoMUGFja2FnZUNodW5rEhEKCWZpbGVfbmFtZRgBIAEo",
            "CRISCgpzaXplX2J5dGVzGAIgASgDEgwKBGRhdGEYAyABKAwiYgoVVXBsb2Fk",
            "UGFja2FnZVJlc3BvbnNlEhIKCnBhY2thZ2VfaWQYASABKAkSDgoGc2hhMjU2",
            "GAIgASgJEhIKCnNpemVfYnl0ZXMYAyABKAMSEQoJZmlsZV9uYW1lGAQgASgJ",
            "IooBChdDcmVhdGVEZXBsb3ltZW50UmVxdWVzdBIMCgRuYW1lGAEgASgJEhQK",
            "DHBhY2thZ2VfdHlwZRgCIAEoCRIOCgZzY3JpcHQYAyABKAkSFAoMY29tcHV0",
            "ZXJfaWRzGAQgAygJEhIKCnBhY2thZ2VfaWQYBSABKAkSEQoJYXJndW1lbnRz",
            "GAYgASgJIjEKGENyZWF0ZURlcGxveW1lbnRSZXNwb25zZRIVCg1kZXBsb3lt",
            "ZW50X2lkGAEgASgJIhgKFkxpc3REZXBsb3ltZW50c1JlcXVlc3QiUQoXTGlz",
            "dERlcGxveW1lbnRzUmVzcG9uc2USNgoLZGVwbG95bWVudHMYASADKAsyIS5k",
            "dm1mb3J0cmVzcy52MS5EZXBsb3ltZW50U3VtbWFyeSKEAgoRRGVwbG95bWVu",
            "dFN1bW1hcnkSFQoNZGVwbG95bWVudF9pZBgBIAEoCRIMCgRuYW1lGAIgASgJ",
            "EhoKEmNyZWF0ZWRfYXRfdW5peF9tcxgDIAEoAxIUCgxxdWV1ZWRfY291bnQY",
            "BCABKAUSFQoNcnVubmluZ19jb3VudBgFIAEoBRIXCg9zdWNjZWVkZWRfY291",
            "bnQYBiABKAUSFAoMZmFpbGVkX2NvdW50GAcgASgFEjcKB3RhcmdldHMYCCAD",
            "KAsyJi5kdm1mb3J0cmVzcy52MS5EZXBsb3ltZW50VGFyZ2V0U3RhdHVzEhkK",
            "EXBhY2thZ2VfZmlsZV9uYW1lGAkgASgJIooBChZEZXBsb3ltZW50VGFyZ2V0",
            "U3RhdHVzEhMKC2NvbXB1dGVyX2lkGAEgASgJEhAKCGhvc3RuYW1lGAIgASgJ",
            "Eg4KBnN0YXR1cxgDIAEoCRIRCglleGl0X2NvZGUYBCABKAUSFQoNaGFzX2V4",
            "aXRfY29kZRgFIAEoCBIPCgdtZXNzYWdlGAYgASgJIkMKF1dhdGNoRGVwbG95",
            "bWVudHNSZXF1ZXN0EhMKC2NvbXB1dGVyX2lkGAEgASgJEhMKC2FnZW50X3Rv",
            "a2VuGAIgASgJIqoBCg1EZXBsb3ltZW50Sm9iEhUKDWRlcGxveW1lbnRfaWQY",
            "ASABKAkSDgoGc2NyaXB0GAIgASgJEhQKDHBhY2thZ2VfdHlwZRgDIAEoCRIS",
            "CgpwYWNrYWdlX2lkGAQgASgJEhEKCWZpbGVfbmFtZRgFIAEoCRIOCgZzaGEy",
            "NTYYBiABKAkSEQoJYXJndW1lbnRzGAcgASgJEhIKCnNpemVfYnl0ZXMYCCAB",
            "KAMimQEKEERlcGxveW1lbnRSZXN1bHQSFQoNZGVwbG95bWVudF9pZBgBIAEo",
            "CRITCgtjb21wdXRlcl9pZBgCIAEoCRITCgthZ2VudF90b2tlbhgDIAEoCRIR",
            "CglzdWNjZWVkZWQYBCABKAgSDgoGb3V0cHV0GAUgASgJEhEKCWV4aXRfY29k",
            "ZRgGIAEoBRIOCgZzdGF0dXMYByABKAky5QMKEURlcGxveW1lbnRTZXJ2aWNl",
            "EmUKEENyZWF0ZURlcGxveW1lbnQSJy5kdm1mb3J0cmVzcy52MS5DcmVhdGVE",
            "ZXBsb3ltZW50UmVxdWVzdBooLmR2bWZvcnRyZXNzLnYxLkNyZWF0ZURlcGxv",
            "eW1lbnRSZXNwb25zZRJiCg9MaXN0RGVwbG95bWVudHMSJi5kdm1mb3J0cmVz",
            "cy52MS5MaXN0RGVwbG95bWVudHNSZXF1ZXN0GicuZHZtZm9ydHJlc3MudjEu",
            "TGlzdERlcGxveW1lbnRzUmVzcG9uc2USXAoQV2F0Y2hEZXBsb3ltZW50cxIn",
            "LmR2bWZvcnRyZXNzLnYxLldhdGNoRGVwbG95bWVudHNSZXF1ZXN0Gh0uZHZt",
            "Zm9ydHJlc3MudjEuRGVwbG95bWVudEpvYjABEk8KFlJlcG9ydERlcGxveW1l",
            "bnRSZXN1bHQSIC5kdm1mb3J0cmVzcy52MS5EZXBsb3ltZW50UmVzdWx0GhMu",
            "ZHZtZm9ydHJlc3MudjEuQWNrElYKDVVwbG9hZFBhY2thZ2USHC5kdm1mb3J0",
            "cmVzcy52MS5QYWNrYWdlQ2h1bmsaJS5kdm1mb3J0cmVzcy52MS5VcGxvYWRQ",
            "YWNrYWdlUmVzcG9uc2UoAUIkqgIhRHZtRm9ydHJlc3MuU2hhcmVkLkNvbnRy",
            "YWN0cy5HcnBjYgZwcm90bzM="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::VelriNor.Shared.Contracts.Grpc.AgentRegistryReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.PackageChunk), global::VelriNor.Shared.Contracts.Grpc.PackageChunk.Parser, new[]{ "FileName", "SizeBytes", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.UploadPackageResponse), global::VelriNor.Shared.Contracts.Grpc.UploadPackageResponse.Parser, new[]{ "PackageId", "Sha256", "SizeBytes", "FileName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CreateDeploymentRequest), global::VelriNor.Shared.Contracts.Grpc.CreateDeploymentRequest.Parser, new[]{ "Name", "PackageType", "Script", "ComputerIds", "PackageId", "Arguments" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.CreateDeploymentResponse), global::VelriNor.Shared.Contracts.Grpc.CreateDeploymentResponse.Parser, new[]{ "DeploymentId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListDeploymentsRequest), global::VelriNor.Shared.Contracts.Grpc.ListDeploymentsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.ListDeploymentsResponse), global::VelriNor.Shared.Contracts.Grpc.ListDeploymentsResponse.Parser, new[]{ "Deployments" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeploymentSummary), global::VelriNor.Shared.Contracts.Grpc.DeploymentSummary.Parser, new[]{ "DeploymentId", "Name", "CreatedAtUnixMs", "QueuedCount", "RunningCount", "SucceededCount", "FailedCount", "Targets", "PackageFileName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeploymentTargetStatus), global::VelriNor.Shared.Contracts.Grpc.DeploymentTargetStatus.Parser, new[]{ "ComputerId", "Hostname", "Status", "ExitCode", "HasExitCode", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.WatchDeploymentsRequest), global::VelriNor.Shared.Contracts.Grpc.WatchDeploymentsRequest.Parser, new[]{ "ComputerId", "AgentToken" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeploymentJob), global::VelriNor.Shared.Contracts.Grpc.DeploymentJob.Parser, new[]{ "DeploymentId", "Script", "PackageType", "PackageId", "FileName", "Sha256", "Arguments", "SizeBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.DeploymentResult), global::VelriNor.Shared.Contracts.Grpc.DeploymentResult.Parser, new[]{ "DeploymentId", "ComputerId", "AgentToken", "Succeeded", "Output", "ExitCode", "Status" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
