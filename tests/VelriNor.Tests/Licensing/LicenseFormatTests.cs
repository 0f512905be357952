using VelriNor.Shared.Licensing;

namespace VelriNor.Tests.Licensing;

// Keys here are made by each test for the codec alone; they are no product key and unlock nothing.
public class LicenseFormatTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicenseDocument Document(int seats = 10, IReadOnlyList<string>? features = null) => new()
    {
        FormatVersion = LicenseDocument.CurrentFormatVersion,
        Product = "velrinor",
        LicenseId = Guid.Parse("11111111-2222-3333-4444-555555555555"),
        Customer = "Test customer",
        Email = "owner@example.com",
        Type = LicenseTypes.Subscription,
        Tier = LicenseTiers.Professional,
        Seats = seats,
        IssuedAt = Now,
        ExpiresAt = Now.AddDays(365),
        Features = features,
    };

    [Fact]
    public void Signed_license_decodes_and_names_its_key()
    {
        var (privateKey, publicKey) = LicenseSigningKey.Generate();
        var text = LicenseCodec.Encode(Document(), privateKey);

        // A leading space, a byte order mark and a trailing newline, as pasted text often has,
        // must still decode. The list overload also reports which key verified it.
        Assert.True(LicenseCodec.TryDecode(" \uFEFF" + text + "\n", [publicKey], out var document, out var keyId, out var error), error);
        // Record equality compares the list reference. Features is null in both, so the values
        // compare by content.
        Assert.Equal(Document(), document with { });
        Assert.Equal(LicenseKeyId.Of(publicKey), keyId);
    }

    [Theory]
    [InlineData("other-body")]
    [InlineData("other-key")]
    [InlineData("other-prefix")]
    [InlineData("truncated")]
    public void Altered_license_is_refused(string alteration)
    {
        var (privateKey, publicKey) = LicenseSigningKey.Generate();
        // The text has three dot-separated parts: prefix, body and signature.
        var parts = LicenseCodec.Encode(Document(), privateKey).Split('.');
        var text = alteration switch
        {
            // The body of a bigger licence under the original signature.
            "other-body" => $"{parts[0]}.{LicenseCodec.Encode(Document(seats: 5000), privateKey).Split('.')[1]}.{parts[2]}",
            "other-key" => LicenseCodec.Encode(Document(), LicenseSigningKey.Generate().PrivateKeyPkcs8),
            "other-prefix" => $"{LicenseCheckCodec.Prefix}.{parts[1]}.{parts[2]}",
            _ => $"{parts[0]}.{parts[1]}",
        };

        // Every alteration yields false with a null document and a message, never an exception.
        Assert.False(LicenseCodec.TryDecode(text, publicKey, out var document, out var error));
        Assert.Null(document);
        Assert.NotNull(error);
    }

    [Fact]
    public void License_granting_an_unknown_feature_is_invalid()
    {
        var (privateKey, _) = LicenseSigningKey.Generate();

        // An unknown feature fails Validate, and Encode refuses it outright, so no signed licence
        // can name one.
        Assert.NotNull(Document(features: ["teleport"]).Validate());
        Assert.Throws<ArgumentException>(() => LicenseCodec.Encode(Document(features: ["teleport"]), privateKey));
        Assert.Null(Document(features: ["web_portal"]).Validate());
    }

    [Theory]
    [InlineData("bound", true)]
    [InlineData("other-nonce", false)]
    [InlineData("other-installation", false)]
    [InlineData("too-old", false)]
    [InlineData("just-within-age", true)]
    [InlineData("unsigned", false)]
    public void Service_answer_must_be_bound_to_the_request(string variant, bool accepted)
    {
        var (privateKey, publicKey) = LicenseSigningKey.Generate();
        var request = new LicenseCheckRequest
        {
            Product = "velrinor",
            LicenseId = Guid.NewGuid(),
            InstallationId = Guid.NewGuid(),
            ServerVersion = "1.0.0",
            SeatsUsed = 3,
            MachineName = "host",
            MachineFingerprint = "fp",
            Nonce = LicenseServiceProtocol.NewNonce(),
            RequestedAt = Now,
        };
        var answer = new LicenseCheckResponse
        {
            LicenseId = request.LicenseId,
            Status = LicenseCheckStatuses.Valid,
            Nonce = variant == "other-nonce" ? LicenseServiceProtocol.NewNonce() : request.Nonce,
            InstallationId = variant == "other-installation" ? Guid.NewGuid() : request.InstallationId,
            CheckedAt = variant switch
            {
                "too-old" => Now - LicenseServiceProtocol.MaxResponseAge - TimeSpan.FromMinutes(1),
                "just-within-age" => Now - LicenseServiceProtocol.MaxResponseAge,
                _ => Now.AddSeconds(2),
            },
            Kid = LicenseKeyId.Of(publicKey),
        };
        // "unsigned" means signed with an unrelated key, so only the signature check can reject
        // it.
        var signingKey = variant == "unsigned" ? LicenseSigningKey.Generate().PrivateKeyPkcs8 : privateKey;
        var text = LicenseCheckCodec.Encode(answer, signingKey);

        var ok = LicenseServiceProtocol.TryVerifyResponse(text, publicKey, request, out var response, out var error);

        Assert.Equal(accepted, ok);
        Assert.Equal(accepted, response is not null);
        Assert.Equal(accepted, error is null);
    }

    [Fact]
    public void Nonce_is_22_base64url_characters_and_fresh()
    {
        var nonce = LicenseServiceProtocol.NewNonce();

        // 16 random bytes in base64url without padding take ceil(128 / 6) = 22 characters.
        Assert.Equal(22, nonce.Length);
        Assert.True(SignedText.TryBase64UrlDecode(nonce, out var bytes));
        Assert.Equal(16, bytes.Length);
        Assert.NotEqual(nonce, LicenseServiceProtocol.NewNonce());
    }
}
