/*
 * Builds the protobuf file descriptor for auth.proto once, from embedded serialized descriptor
 * bytes, and exposes it through a static property. The static constructor decodes the bytes and
 * attaches CLR type info for three message classes, so protobuf reflection can map descriptor
 * fields to generated properties.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelriNor.Shared.Contracts.Grpc {

  /// <summary>Holder for reflection information generated from auth.proto</summary>
  public static partial class AuthReflection {
    #region Descriptor

    /// <summary>File descriptor for auth.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor runs before this getter's first use, so the field has already been
      // assigned here.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// If this constructor throws, every later access to the type raises
    /// TypeInitializationException.
    /// </summary>
    static AuthReflection() {
      // The base64 chunks are joined before decoding, and a malformed chunk makes FromBase64String
      // throw FormatException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgphdXRoLnByb3RvEg5kdm1mb3J0cmVzcy52MSIvCgxMb2dpblJlcXVlc3QS",
            "DQoFZW1haWwYASABKAkSEAoIcGFzc3dvcmQYAiABKAkilgEKDUxvZ2luUmVz",
            "cG9uc2USFAoMYWNjZXNzX3Rva2VuGAEgASgJEhUKDXJlZnJlc2hfdG9rZW4Y",
            "AiABKAkSJAocYWNjZXNzX3Rva2VuX2V4cGlyZXNfdW5peF9tcxgDIAEoAxIU",
            "CgxkaXNwbGF5X25hbWUYBCABKAkSHAoUbXVzdF9jaGFuZ2VfcGFzc3dvcmQY",
            "BSABKAgiJwoOUmVmcmVzaFJlcXVlc3QSFQoNcmVmcmVzaF90b2tlbhgBIAEo",
            "CTKdAQoLQXV0aFNlcnZpY2USRAoFTG9naW4SHC5kdm1mb3J0cmVzcy52MS5M",
            "b2dpblJlcXVlc3QaHS5kdm1mb3J0cmVzcy52MS5Mb2dpblJlc3BvbnNlEkgK",
            "B1JlZnJlc2gSHi5kdm1mb3J0cmVzcy52MS5SZWZyZXNoUmVxdWVzdBodLmR2",
            "bWZvcnRyZXNzLnYxLkxvZ2luUmVzcG9uc2VCJKoCIUR2bUZvcnRyZXNzLlNo",
            "YXJlZC5Db250cmFjdHMuR3JwY2IGcHJvdG8z"));
      // The empty array means the descriptor depends on no other files. Each name array lists
      // properties in field order, e.g. LoginRequest maps to Email then Password.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.LoginRequest), global::VelriNor.Shared.Contracts.Grpc.LoginRequest.Parser, new[]{ "Email", "Password" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.LoginResponse), global::VelriNor.Shared.Contracts.Grpc.LoginResponse.Parser, new[]{ "AccessToken", "RefreshToken", "AccessTokenExpiresUnixMs", "DisplayName", "MustChangePassword" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelriNor.Shared.Contracts.Grpc.RefreshRequest), global::VelriNor.Shared.Contracts.Grpc.RefreshRequest.Parser, new[]{ "RefreshToken" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
