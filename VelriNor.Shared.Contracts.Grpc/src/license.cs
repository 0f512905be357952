/*
 * Defines two protobuf messages for license history: LicenseHistoryEntry holds one record as
 * thirteen scalar fields, and LicenseHistoryResponse holds a repeated list of such entries under
 * field 1. Both read and write the proto3 wire format through Google.Protobuf. WriteTo and
 * MergeFrom(CodedInputStream) hand control to the library, which calls back into InternalWriteTo
 * and InternalMergeFrom, and CalculateSize must agree with InternalWriteTo byte for byte. A field
 * left at its default (empty string, zero or false) is neither written nor copied by MergeFrom.
 * Tags a class does not recognise are kept in _unknownFields, so they survive a read and write
 * round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelriNor.Shared.Contracts.Grpc {

  #region Messages
  /// <summary>
  /// One historical license entry: license id, type, tier, seats, customer,
  /// issue/expire/apply timestamps and provenance (who applied it, its
  /// source and which key signed it).
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class LicenseHistoryEntry : pb::IMessage<LicenseHistoryEntry>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser is shared by the whole type. Its factory makes an empty entry that each parse
    /// fills, so every ParseFrom call returns a new instance. The response's entries codec also
    /// uses this parser to read each nested entry.
    /// </summary>
    private static readonly pb::MessageParser<LicenseHistoryEntry> _parser = new pb::MessageParser<LicenseHistoryEntry>(() => new LicenseHistoryEntry());
    /// <summary>
    /// Holds wire fields whose tags this class does not handle. It stays null until one is seen,
    /// which is why every use below either tests for null or goes through the UnknownFieldSet
    /// helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LicenseHistoryEntry> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Returns message type 5 of LicenseReflection's file descriptor. JsonFormatter, which
      // ToString uses, reads field names and numbers through this descriptor, so the index has to
      // point at this message's definition.
      get { return global::VelriNor.Shared.Contracts.Grpc.LicenseReflection.Descriptor.MessageTypes[5]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryEntry() {
      // OnConstruction is a partial hook. With no implementation the call does nothing, and with
      // one it runs for every new instance, including those made by the parser and by the copy
      // constructor.
      OnConstruction();
    }

    partial void OnConstruction();

    /// <summary>
    /// The copy constructor assigns the backing fields directly and so skips the setters' null
    /// checks. That is sound because the source's strings are already non-null and strings are
    /// immutable. The unknown-field set goes through UnknownFieldSet.Clone rather than being
    /// shared.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryEntry(LicenseHistoryEntry other) : this() {
      licenseId_ = other.licenseId_;
      type_ = other.type_;
      tier_ = other.tier_;
      seats_ = other.seats_;
      customer_ = other.customer_;
      issuedAtUnixMs_ = other.issuedAtUnixMs_;
      expiresAtUnixMs_ = other.expiresAtUnixMs_;
      appliedAtUnixMs_ = other.appliedAtUnixMs_;
      appliedBy_ = other.appliedBy_;
      source_ = other.source_;
      isCurrent_ = other.isCurrent_;
      signingKeyId_ = other.signingKeyId_;
      signingKeyName_ = other.signingKeyName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryEntry Clone() {
      // Goes through the copy constructor, so the result is a separate object that compares equal
      // under Equals.
      return new LicenseHistoryEntry(this);
    }

    /// <summary>Field number for the "license_id" field.</summary>
    public const int LicenseIdFieldNumber = 1;
    /// <summary>
    /// Starts as an empty string and can never become null, because the setter rejects null. This
    /// is why the Length checks further down need no null test. An empty string is also the proto3
    /// default, so an empty id is never written.
    /// </summary>
    private string licenseId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LicenseId {
      get { return licenseId_; }
      set {
        // CheckNotNull throws for null and leaves the old value in place. Assign an empty string
        // to clear the field instead.
        licenseId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "type" field.</summary>
    public const int TypeFieldNumber = 2;
    private string type_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Type {
      get { return type_; }
      set {
        type_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "tier" field.</summary>
    public const int TierFieldNumber = 3;
    private string tier_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Tier {
      get { return tier_; }
      set {
        tier_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "seats" field.</summary>
    public const int SeatsFieldNumber = 4;
    /// <summary>
    /// Zero is both the default and "not sent", so a seat count of 0 cannot be told apart from a
    /// missing one after a round trip. Negative values are accepted and, written as int32 varints,
    /// take ten bytes each.
    /// </summary>
    private int seats_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Seats {
      get { return seats_; }
      set {
        seats_ = value;
      }
    }

    /// <summary>Field number for the "customer" field.</summary>
    public const int CustomerFieldNumber = 5;
    private string customer_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Customer {
      get { return customer_; }
      set {
        customer_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "issued_at_unix_ms" field.</summary>
    public const int IssuedAtUnixMsFieldNumber = 6;
    /// <summary>
    /// Stores a plain long with no unit conversion or range check. A value of 0 is not written and
    /// reads back as 0, the same as an absent timestamp.
    /// </summary>
    private long issuedAtUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long IssuedAtUnixMs {
      get { return issuedAtUnixMs_; }
      set {
        issuedAtUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "expires_at_unix_ms" field.</summary>
    public const int ExpiresAtUnixMsFieldNumber = 7;
    private long expiresAtUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long ExpiresAtUnixMs {
      get { return expiresAtUnixMs_; }
      set {
        expiresAtUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "applied_at_unix_ms" field.</summary>
    public const int AppliedAtUnixMsFieldNumber = 8;
    private long appliedAtUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long AppliedAtUnixMs {
      get { return appliedAtUnixMs_; }
      set {
        appliedAtUnixMs_ = value;
      }
    }

    /// <summary>Field number for the "applied_by" field.</summary>
    public const int AppliedByFieldNumber = 9;
    private string appliedBy_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AppliedBy {
      get { return appliedBy_; }
      set {
        appliedBy_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "source" field.</summary>
    public const int SourceFieldNumber = 10;
    private string source_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Source {
      get { return source_; }
      set {
        source_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "is_current" field.</summary>
    public const int IsCurrentFieldNumber = 11;
    /// <summary>
    /// Only true is written, as tag 88 with a one-byte value. On the wire, false and absent are
    /// therefore the same.
    /// </summary>
    private bool isCurrent_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IsCurrent {
      get { return isCurrent_; }
      set {
        isCurrent_ = value;
      }
    }

    /// <summary>Field number for the "signing_key_id" field.</summary>
    public const int SigningKeyIdFieldNumber = 12;
    private string signingKeyId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SigningKeyId {
      get { return signingKeyId_; }
      set {
        signingKeyId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "signing_key_name" field.</summary>
    public const int SigningKeyNameFieldNumber = 13;
    private string signingKeyName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SigningKeyName {
      get { return signingKeyName_; }
      set {
        signingKeyName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns null or any other type into null, and the typed overload answers null
      // with false.
      return Equals(other as LicenseHistoryEntry);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LicenseHistoryEntry other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares all thirteen fields by value; the string comparisons are by content, not by
      // reference. The first mismatch ends the check.
      if (LicenseId != other.LicenseId) return false;
      if (Type != other.Type) return false;
      if (Tier != other.Tier) return false;
      if (Seats != other.Seats) return false;
      if (Customer != other.Customer) return false;
      if (IssuedAtUnixMs != other.IssuedAtUnixMs) return false;
      if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
      if (AppliedAtUnixMs != other.AppliedAtUnixMs) return false;
      if (AppliedBy != other.AppliedBy) return false;
      if (Source != other.Source) return false;
      if (IsCurrent != other.IsCurrent) return false;
      if (SigningKeyId != other.SigningKeyId) return false;
      if (SigningKeyName != other.SigningKeyName) return false;
      // Unknown fields count as well. Two entries with identical known fields but different
      // unrecognised wire data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each non-default field only. This stays consistent
      // with Equals, because equal messages have the same non-default fields. For example, an
      // entry with only Seats = 3 hashes to 1 ^ 3 = 2, since an int hashes to itself.
      int hash = 1;
      if (LicenseId.Length != 0) hash ^= LicenseId.GetHashCode();
      if (Type.Length != 0) hash ^= Type.GetHashCode();
      if (Tier.Length != 0) hash ^= Tier.GetHashCode();
      if (Seats != 0) hash ^= Seats.GetHashCode();
      if (Customer.Length != 0) hash ^= Customer.GetHashCode();
      if (IssuedAtUnixMs != 0L) hash ^= IssuedAtUnixMs.GetHashCode();
      if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
      if (AppliedAtUnixMs != 0L) hash ^= AppliedAtUnixMs.GetHashCode();
      if (AppliedBy.Length != 0) hash ^= AppliedBy.GetHashCode();
      if (Source.Length != 0) hash ^= Source.GetHashCode();
      if (IsCurrent != false) hash ^= IsCurrent.GetHashCode();
      if (SigningKeyId.Length != 0) hash ^= SigningKeyId.GetHashCode();
      if (SigningKeyName.Length != 0) hash ^= SigningKeyName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces diagnostic JSON built from the descriptor. The class's DebuggerDisplay attribute
      // shows this same text in the debugger.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes to InternalWriteTo below through the buffer-based IBufferMessage
      // path.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in field-number order, each as a one-byte tag followed by the value. A tag
      // is the field number times 8 plus the wire type. LicenseId's tag 10 is 1×8+2
      // (length-delimited), and Seats' tag 32 is 4×8+0 (varint).
      if (LicenseId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LicenseId);
      }
      if (Type.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Type);
      }
      if (Tier.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Tier);
      }
      if (Seats != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(Seats);
      }
      if (Customer.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(Customer);
      }
      if (IssuedAtUnixMs != 0L) {
        output.WriteRawTag(48);
        output.WriteInt64(IssuedAtUnixMs);
      }
      if (ExpiresAtUnixMs != 0L) {
        output.WriteRawTag(56);
        output.WriteInt64(ExpiresAtUnixMs);
      }
      if (AppliedAtUnixMs != 0L) {
        output.WriteRawTag(64);
        output.WriteInt64(AppliedAtUnixMs);
      }
      if (AppliedBy.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(AppliedBy);
      }
      if (Source.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(Source);
      }
      if (IsCurrent != false) {
        // Tag 88 is 11×8+0, a varint holding 1 for true.
        output.WriteRawTag(88);
        output.WriteBool(IsCurrent);
      }
      if (SigningKeyId.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(SigningKeyId);
      }
      if (SigningKeyName.Length != 0) {
        // Tag 106 is 13×8+2, the last known field, written length-delimited.
        output.WriteRawTag(106);
        output.WriteString(SigningKeyName);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after the known ones, so data this class did not understand
        // at parse time is passed on unchanged.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must mirror InternalWriteTo exactly, because the library sizes buffers and nested length
      // prefixes from this result. Each "1 +" is the tag byte; every field number here is below
      // 16, so one byte suffices. ComputeStringSize adds the length prefix to the UTF-8 byte
      // count, so LicenseId "abc" adds 1 + (1 + 3) = 5.
      int size = 0;
      if (LicenseId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LicenseId);
      }
      if (Type.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Type);
      }
      if (Tier.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Tier);
      }
      if (Seats != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Seats);
      }
      if (Customer.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Customer);
      }
      if (IssuedAtUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(IssuedAtUnixMs);
      }
      if (ExpiresAtUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
      }
      if (AppliedAtUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AppliedAtUnixMs);
      }
      if (AppliedBy.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AppliedBy);
      }
      if (Source.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Source);
      }
      if (IsCurrent != false) {
        // A bool is a one-byte varint, so the tag plus the value is 2 bytes.
        size += 1 + 1;
      }
      if (SigningKeyId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SigningKeyId);
      }
      if (SigningKeyName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SigningKeyName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LicenseHistoryEntry other) {
      // A null source is ignored rather than throwing.
      if (other == null) {
        return;
      }
      // Only non-default values in other overwrite this one, so merging can never clear a field.
      // An other with Seats 0 leaves Seats unchanged, while a non-zero Seats replaces the current
      // value rather than being combined with it.
      if (other.LicenseId.Length != 0) {
        LicenseId = other.LicenseId;
      }
      if (other.Type.Length != 0) {
        Type = other.Type;
      }
      if (other.Tier.Length != 0) {
        Tier = other.Tier;
      }
      if (other.Seats != 0) {
        Seats = other.Seats;
      }
      if (other.Customer.Length != 0) {
        Customer = other.Customer;
      }
      if (other.IssuedAtUnixMs != 0L) {
        IssuedAtUnixMs = other.IssuedAtUnixMs;
      }
      if (other.ExpiresAtUnixMs != 0L) {
        ExpiresAtUnixMs = other.ExpiresAtUnixMs;
      }
      if (other.AppliedAtUnixMs != 0L) {
        AppliedAtUnixMs = other.AppliedAtUnixMs;
      }
      if (other.AppliedBy.Length != 0) {
        AppliedBy = other.AppliedBy;
      }
      if (other.Source.Length != 0) {
        Source = other.Source;
      }
      if (other.IsCurrent != false) {
        IsCurrent = other.IsCurrent;
      }
      if (other.SigningKeyId.Length != 0) {
        SigningKeyId = other.SigningKeyId;
      }
      if (other.SigningKeyName.Length != 0) {
        SigningKeyName = other.SigningKeyName;
      }
      // The unknown-field sets of both messages are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsing adds onto the current state and does not reset it first. To read fresh data, use
      // Parser or a new instance.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input or at the current length limit, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. Returning here leaves it for the caller that opened
      // the group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are stored, not dropped. This includes a known field number sent
            // with an unexpected wire type: Seats sent as length-delimited has tag 34 (4×8+2),
            // lands here, and leaves Seats untouched.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field appears more than once in the input, each read overwrites the last, so
            // the final occurrence wins.
            LicenseId = input.ReadString();
            break;
          }
          case 18: {
            Type = input.ReadString();
            break;
          }
          case 26: {
            Tier = input.ReadString();
            break;
          }
          case 32: {
            Seats = input.ReadInt32();
            break;
          }
          case 42: {
            Customer = input.ReadString();
            break;
          }
          case 48: {
            IssuedAtUnixMs = input.ReadInt64();
            break;
          }
          case 56: {
            ExpiresAtUnixMs = input.ReadInt64();
            break;
          }
          case 64: {
            AppliedAtUnixMs = input.ReadInt64();
            break;
          }
          case 74: {
            AppliedBy = input.ReadString();
            break;
          }
          case 82: {
            Source = input.ReadString();
            break;
          }
          case 88: {
            IsCurrent = input.ReadBool();
            break;
          }
          case 98: {
            SigningKeyId = input.ReadString();
            break;
          }
          case 106: {
            SigningKeyName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Response holding a list of license history entries.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class LicenseHistoryResponse : pb::IMessage<LicenseHistoryResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for the response. Each parse starts from an empty list.
    /// </summary>
    private static readonly pb::MessageParser<LicenseHistoryResponse> _parser = new pb::MessageParser<LicenseHistoryResponse>(() => new LicenseHistoryResponse());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LicenseHistoryResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Returns message type 6 of the same file descriptor that LicenseHistoryEntry reads at index
      // 5.
      get { return global::VelriNor.Shared.Contracts.Grpc.LicenseReflection.Descriptor.MessageTypes[6]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryResponse() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryResponse(LicenseHistoryResponse other) : this() {
      // The list is cloned rather than shared, so adding or removing entries in the copy leaves
      // the original list as it was.
      entries_ = other.entries_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LicenseHistoryResponse Clone() {
      return new LicenseHistoryResponse(this);
    }

    /// <summary>Field number for the "entries" field.</summary>
    public const int EntriesFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 with wire type 2. Each entry is written as its own tag, length and message
    /// bytes, and is read back with LicenseHistoryEntry.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::VelriNor.Shared.Contracts.Grpc.LicenseHistoryEntry> _repeated_entries_codec
        = pb::FieldCodec.ForMessage(10, global::VelriNor.Shared.Contracts.Grpc.LicenseHistoryEntry.Parser);
    /// <summary>
    /// The field is readonly and the property has no setter, so callers fill the list through
    /// Entries and it is never null.
    /// </summary>
    private readonly pbc::RepeatedField<global::VelriNor.Shared.Contracts.Grpc.LicenseHistoryEntry> entries_ = new pbc::RepeatedField<global::VelriNor.Shared.Contracts.Grpc.LicenseHistoryEntry>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::VelriNor.Shared.Contracts.Grpc.LicenseHistoryEntry> Entries {
      get { return entries_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as LicenseHistoryResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LicenseHistoryResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares counts and then elements in order. The same entries in a
      // different order make the responses unequal.
      if(!entries_.Equals(other.entries_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Always hashed, even when empty, because the list is never null.
      hash ^= entries_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes each entry under tag 10 in list order. An empty list writes nothing, so a response
      // with no entries and no unknown fields serializes to zero bytes.
      entries_.WriteTo(ref output, _repeated_entries_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // For each entry this counts the tag byte, the length varint and the entry's own
      // CalculateSize.
      size += entries_.CalculateSize(_repeated_entries_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LicenseHistoryResponse other) {
      if (other == null) {
        return;
      }
      // Appends other's entries after the current ones and does not replace them. Merging the same
      // response twice therefore doubles the list.
      entries_.Add(other.entries_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Same loop as the entry parser: it stops at end of input or returns at an end-group tag.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag-10 record adds an entry parsed through the entries codec, keeping wire
            // order. Parsing into a non-empty response appends after its existing entries.
            entries_.AddEntriesFrom(ref input, _repeated_entries_codec);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
