/*
 * Defines four protocol buffer message types for user and permission calls. Each one can write
 * itself to the wire format, parse itself back, and be copied, merged and compared. WriteTo hands
 * the message to the output stream, which calls back into InternalWriteTo.
 * MergeFrom(CodedInputStream) likewise calls back into InternalMergeFrom. A field holding its
 * default value (empty string, false, empty list) is skipped when writing, sizing, merging and
 * hashing, so on the wire a default field and an absent field look the same.
 * ListPermissionsResponse holds a list of PermissionItem messages and reads each entry with
 * PermissionItem.Parser. Tags that a message does not handle are kept in its unknown-field set and
 * written out again, so fields with other numbers survive a parse-and-write round trip.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace VelriNor.Shared.Contracts.Grpc;

/// <summary>
/// Result of creating a user: the new user's ID and a temporary password.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class CreateUserResponse : IMessage<CreateUserResponse>, IMessage, IEquatable<CreateUserResponse>, IDeepCloneable<CreateUserResponse>, IBufferMessage
{
    /// <summary>
    /// Shared parser whose factory creates an empty message for each parse; the static Parser
    /// property exposes it.
    /// </summary>
    private static readonly MessageParser<CreateUserResponse> _parser = new MessageParser<CreateUserResponse>(() => new CreateUserResponse());

    /// <summary>
    /// Schema field numbers. Combined with the wire type they give the tags used below: field 1 as
    /// a length-delimited string is (1 &lt;&lt; 3) | 2 = 10, and field 2 is (2 &lt;&lt; 3) | 2 =
    /// 18.
    /// </summary>
    public const int UserIdFieldNumber = 1;
    public const int TemporaryPasswordFieldNumber = 2;

    /// <summary>
    /// Holds fields read from input whose tags this class does not handle. It stays null until one
    /// is seen, and every use below either checks for null or passes it to UnknownFieldSet helpers.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Strings start empty rather than null, and the setters refuse null, so the code below can
    /// read Length with no null check.
    /// </summary>
    private string userId_ = "";
    private string temporaryPassword_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<CreateUserResponse> Parser => _parser;

    /// <summary>
    /// The schema descriptor is looked up by position, at index 7 of
    /// UserReflection.Descriptor.MessageTypes, so it depends on the order of messages in that
    /// descriptor.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => UserReflection.Descriptor.MessageTypes[7];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateUserResponse()
    {
    }

    /// <summary>
    /// Copy constructor used by Clone. Strings are immutable, so sharing them is harmless, while
    /// the unknown-field set is cloned so that a later merge into one copy does not reach the
    /// other.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateUserResponse(CreateUserResponse other) : this()
    {
        userId_ = other.userId_;
        temporaryPassword_ = other.temporaryPassword_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateUserResponse Clone() => new CreateUserResponse(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string UserId
    {
        get => userId_;
        // Assigning null throws ArgumentNullException through CheckNotNull, which keeps the
        // non-null rule that serialization and hashing rely on.
        set => userId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string TemporaryPassword
    {
        get => temporaryPassword_;
        set => temporaryPassword_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as CreateUserResponse);

    /// <summary>
    /// Compares the two strings by value, then the unknown fields through the static object.Equals,
    /// so two messages that both have no unknown fields (both null) can still be equal.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(CreateUserResponse other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (UserId != other.UserId || TemporaryPassword != other.TemporaryPassword)
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // XORs into a seed of 1 only the fields that are not empty. For example, a message with
        // both strings empty and no unknown fields hashes to 1.
        int hash = 1;
        if (UserId.Length != 0)
        {
            hash ^= UserId.GetHashCode();
        }
        if (TemporaryPassword.Length != 0)
        {
            hash ^= TemporaryPassword.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes each non-empty string as its one-byte tag followed by the length-prefixed UTF-8 text,
    /// field 1 before field 2, then replays any unknown fields. An empty string produces no bytes
    /// at all.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (UserId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(UserId);
        }
        if (TemporaryPassword.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(TemporaryPassword);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // This must agree byte for byte with InternalWriteTo: one byte per tag plus
        // ComputeStringSize, which counts the length prefix and the UTF-8 bytes. Example: UserId
        // "abc" with an empty password gives 1 + (1 + 3) = 5.
        int size = 0;
        if (UserId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(UserId);
        }
        if (TemporaryPassword.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(TemporaryPassword);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Only non-empty fields of other overwrite this message, so an empty field in other never
    /// clears a value here. A null other is ignored.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CreateUserResponse other)
    {
        if (other is null)
        {
            return;
        }
        if (other.UserId.Length != 0)
        {
            UserId = other.UserId;
        }
        if (other.TemporaryPassword.Length != 0)
        {
            TemporaryPassword = other.TemporaryPassword;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Reads tags until ReadTag returns 0 at the end of input. Tags 10 and 18 set the two
        // strings, and a later occurrence of the same tag overwrites an earlier one. Every other
        // tag goes to the unknown-field set.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group, so parsing of this message stops there instead
            // of treating it as a field.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    UserId = input.ReadString();
                    break;
                case 18:
                    TemporaryPassword = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Request to list permissions, optionally for a given role.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ListPermissionsRequest : IMessage<ListPermissionsRequest>, IMessage, IEquatable<ListPermissionsRequest>, IDeepCloneable<ListPermissionsRequest>, IBufferMessage
{
    private static readonly MessageParser<ListPermissionsRequest> _parser = new MessageParser<ListPermissionsRequest>(() => new ListPermissionsRequest());

    /// <summary>
    /// The only field. Its tag is (1 &lt;&lt; 3) | 2 = 10, a length-delimited string.
    /// </summary>
    public const int RoleIdFieldNumber = 1;

    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// An empty RoleId is left out of the wire form entirely, so a receiver cannot tell an empty
    /// role from one that was never set.
    /// </summary>
    private string roleId_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<ListPermissionsRequest> Parser => _parser;

    /// <summary>
    /// Found by position, at index 8 of the same MessageTypes list.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => UserReflection.Descriptor.MessageTypes[8];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsRequest()
    {
    }

    /// <summary>
    /// Copies the role string and clones the unknown fields so the two messages stay independent.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsRequest(ListPermissionsRequest other) : this()
    {
        roleId_ = other.roleId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsRequest Clone() => new ListPermissionsRequest(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string RoleId
    {
        get => roleId_;
        // The same null rule as the other string setters: null throws, and an empty string is the
        // "not set" value.
        set => roleId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ListPermissionsRequest);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(ListPermissionsRequest other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (RoleId != other.RoleId)
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // With RoleId empty and no unknown fields the hash stays 1.
        int hash = 1;
        if (RoleId.Length != 0)
        {
            hash ^= RoleId.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes tag 10 and the role only when it is non-empty, then any unknown fields.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (RoleId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(RoleId);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Example: RoleId "r1" gives 1 tag byte + (1 length byte + 2 bytes) = 4.
        int size = 0;
        if (RoleId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(RoleId);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// An empty RoleId in other leaves the current role in place.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(ListPermissionsRequest other)
    {
        if (other is null)
        {
            return;
        }
        if (other.RoleId.Length != 0)
        {
            RoleId = other.RoleId;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Tag 10 sets RoleId, and the last occurrence wins. Other tags are kept as unknown fields.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    RoleId = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// List of permissions with their granted state.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ListPermissionsResponse : IMessage<ListPermissionsResponse>, IMessage, IEquatable<ListPermissionsResponse>, IDeepCloneable<ListPermissionsResponse>, IBufferMessage
{
    private static readonly MessageParser<ListPermissionsResponse> _parser = new MessageParser<ListPermissionsResponse>(() => new ListPermissionsResponse());
    /// <summary>
    /// Codec for the repeated field, with tag 10 (field 1, length-delimited), reading each entry
    /// through PermissionItem.Parser. Writing, sizing and parsing all use it, so the three agree.
    /// </summary>
    private static readonly FieldCodec<PermissionItem> _repeated_permissions_codec = FieldCodec.ForMessage(10u, PermissionItem.Parser);

    public const int PermissionsFieldNumber = 1;

    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// The list is created once and is readonly outside the constructors. Callers fill it through
    /// the Permissions getter rather than replacing it.
    /// </summary>
    private readonly RepeatedField<PermissionItem> permissions_ = new RepeatedField<PermissionItem>();

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<ListPermissionsResponse> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => UserReflection.Descriptor.MessageTypes[9];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsResponse()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsResponse(ListPermissionsResponse other) : this()
    {
        // The list is cloned rather than shared, so adding to the copy's Permissions leaves the
        // original's list unchanged.
        permissions_ = other.permissions_.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListPermissionsResponse Clone() => new ListPermissionsResponse(this);

    /// <summary>
    /// Has no setter: contents change only through the returned list.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public RepeatedField<PermissionItem> Permissions => permissions_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ListPermissionsResponse);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(ListPermissionsResponse other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        // RepeatedField equality compares elements position by position, so the same items in a
        // different order are not equal.
        if (!permissions_.Equals(other.permissions_))
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // Always mixed in, even for an empty list, since the list's hash is derived from its
        // contents.
        hash ^= permissions_.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Each item is written as its own tag-10 record: the tag, a length prefix, then the item's
    /// bytes. An empty list writes nothing.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        permissions_.WriteTo(ref output, _repeated_permissions_codec);
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Each item adds 1 tag byte + its length prefix + its own CalculateSize. Example: one item
        // with Code "a" and Granted true has size 3 + 2 = 5, so the list counts 1 + 1 + 5 = 7.
        int size = permissions_.CalculateSize(_repeated_permissions_codec);
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Other's items are appended after the existing ones with no removal of duplicates, so merging
    /// the same response twice lists each of its items twice.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(ListPermissionsResponse other)
    {
        if (other is null)
        {
            return;
        }
        permissions_.Add(other.permissions_);
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Each tag-10 record adds one parsed PermissionItem. Records may be interleaved with other
        // fields, and they are appended in the order read.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    permissions_.AddEntriesFrom(ref input, _repeated_permissions_codec);
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// A single permission code and whether it is granted.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class PermissionItem : IMessage<PermissionItem>, IMessage, IEquatable<PermissionItem>, IDeepCloneable<PermissionItem>, IBufferMessage
{
    private static readonly MessageParser<PermissionItem> _parser = new MessageParser<PermissionItem>(() => new PermissionItem());

    /// <summary>
    /// Code uses tag 10. Granted is a varint, wire type 0, so its tag is (2 &lt;&lt; 3) | 0 = 16.
    /// </summary>
    public const int CodeFieldNumber = 1;
    public const int GrantedFieldNumber = 2;

    private UnknownFieldSet _unknownFields;
    private string code_ = "";
    /// <summary>
    /// False is the default and, like an empty Code, is never written.
    /// </summary>
    private bool granted_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<PermissionItem> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => UserReflection.Descriptor.MessageTypes[10];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PermissionItem()
    {
    }

    /// <summary>
    /// Copies both values and clones the unknown fields.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PermissionItem(PermissionItem other) : this()
    {
        code_ = other.code_;
        granted_ = other.granted_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PermissionItem Clone() => new PermissionItem(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Code
    {
        get => code_;
        // Null throws. An empty string means no code was set and is left off the wire.
        set => code_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Granted
    {
        get => granted_;
        set => granted_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as PermissionItem);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(PermissionItem other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        // Items with equal Code and Granted and no unknown fields are equal even when they are
        // different instances.
        if (Code != other.Code || Granted != other.Granted)
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Granted adds true.GetHashCode(), which is 1, only when it is set. Example: empty Code
        // and Granted true give 1 ^ 1 = 0.
        int hash = 1;
        if (Code.Length != 0)
        {
            hash ^= Code.GetHashCode();
        }
        if (Granted)
        {
            hash ^= Granted.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Granted is written as tag 16 followed by the varint 1, and only when it is true.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Code.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Code);
        }
        if (Granted)
        {
            output.WriteRawTag(16);
            output.WriteBool(Granted);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Must match InternalWriteTo. True Granted costs one tag byte plus one value byte, and
        // Code costs 1 + ComputeStringSize.
        int size = 0;
        if (Code.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Code);
        }
        if (Granted)
        {
            size += 1 + 1;
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Only a true Granted is copied from other, so merging cannot turn a true into false. For
    /// example, merging an item with Granted false into one with true leaves true.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(PermissionItem other)
    {
        if (other is null)
        {
            return;
        }
        if (other.Code.Length != 0)
        {
            Code = other.Code;
        }
        if (other.Granted)
        {
            Granted = other.Granted;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Tag 16 reads a varint as a bool, so an explicit false on the wire does set false, unlike
        // MergeFrom(PermissionItem). Other tags go to the unknown fields.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    Code = input.ReadString();
                    break;
                case 16:
                    Granted = input.ReadBool();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
