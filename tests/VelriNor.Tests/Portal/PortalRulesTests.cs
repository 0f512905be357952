using System.Text;
using System.Text.Json;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Pages;
using VelriNor.WebPortal.Remote;
using VelriNor.WebPortal.Services;
using VelriNor.WebPortal.Services.Fleet;

namespace VelriNor.Tests.Portal;

/// <summary>The portal's own rules, without a server: token facts, redirects, the licence gate, remote input, inventory.</summary>
public class PortalRulesTests
{
    /// <summary>
    /// Builds a token for parsing only. The header and signature are fixed and not checked. The
    /// payload is base64url without padding.
    /// </summary>
    internal static string Jwt(object payload) =>
        "e30." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Fact]
    public void AccessToken_claims_map_to_operator_facts()
    {
        var many = AccessTokenInfo.Parse(Jwt(new Dictionary<string, object>
        {
            ["sub"] = "u1", ["email"] = "a@b.c", ["display_name"] = "Ann Lee",
            ["permission"] = new[] { "computers.view", "users.manage" }, ["pwd_change_required"] = "true",
        }));
        Assert.Equal(("u1", "a@b.c", "Ann Lee", true), (many.UserId, many.Email, many.DisplayName, many.MustChangePassword));
        Assert.True(many.Permissions.Contains("users.manage"));

        // One permission is written as a plain string, not an array.
        var one = AccessTokenInfo.Parse(Jwt(new Dictionary<string, object> { ["permission"] = "computers.view" }));
        Assert.True(one.Permissions.Contains("computers.view"));
        Assert.False(one.MustChangePassword);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not-a-jwt")]
    [InlineData("a.%%%.c")]
    [InlineData("a.bm90IGpzb24.c")]
    public void AccessToken_garbage_reads_as_empty(string? token) =>
        Assert.Same(AccessTokenInfo.Empty, AccessTokenInfo.Parse(token));

    [Theory]
    [InlineData("/computers?x=1", "/computers?x=1")]
    [InlineData("/", "/")]
    [InlineData("//evil.example/x", "/")]
    [InlineData("/\\evil.example", "/")]
    [InlineData("https://evil.example/", "/")]
    [InlineData(null, "/")]
    public void Return_url_stays_on_this_site(string? returnUrl, string expected) =>
        Assert.Equal(expected, PortalAuth.SafeReturnUrl(returnUrl));

    /// <summary>
    /// Only status and features vary. The licence is always a professional subscription for 10
    /// seats.
    /// </summary>
    internal static LicenseStatusData License(string status, params string[] features) => new(
        status, "subscription", "professional", features, 10, 1, null, null, 30, null, null, null, null, null,
        false, false, null, null, null, null, null);

    public static TheoryData<LicenseStatusData?, Type, string, LicenseGateKind, string?> Gates => new()
    {
        { null, typeof(Deployments), "deployments", LicenseGateKind.Open, null },
        { License("active", "monitoring"), typeof(Deployments), "deployments", LicenseGateKind.WebPortalNotIncluded, "web_portal" },
        { License("expired", "web_portal", "deployments"), typeof(Deployments), "deployments", LicenseGateKind.Expired, null },
        { License("expired", "web_portal"), typeof(VelriNor.WebPortal.Components.Pages.Licensing), "licensing", LicenseGateKind.Open, null },
        { License("active", "web_portal", "monitoring"), typeof(Deployments), "deployments", LicenseGateKind.FeatureLocked, "deployments" },
        { License("active", "web_portal"), typeof(Settings), "settings/server?tab=1", LicenseGateKind.FeatureLocked, "server_settings" },
        { License("active", "web_portal", "monitoring"), typeof(ComputerDetail), "computers/42", LicenseGateKind.Open, null },
    };

    [Theory]
    [MemberData(nameof(Gates))]
    public void License_gate_decides_each_page(LicenseStatusData? status, Type page, string path, LicenseGateKind kind, string? feature) =>
        Assert.Equal((kind, feature), LicenseGate.Evaluate(status, page, path));

    [Theory]
    [InlineData("""{"t":"move","x":2.5,"y":-1}""", "MouseInput { X = 1, Y = 0, LeftDown = False, LeftUp = False, RightDown = False, RightUp = False, Wheel = 0 }")]
    [InlineData("""{"t":"btn","b":2,"down":true,"x":0.5,"y":0.5}""", "MouseInput { X = 0.5, Y = 0.5, LeftDown = False, LeftUp = False, RightDown = True, RightUp = False, Wheel = 0 }")]
    [InlineData("""{"t":"wheel","d":99999,"x":0,"y":0}""", "MouseInput { X = 0, Y = 0, LeftDown = False, LeftUp = False, RightDown = False, RightUp = False, Wheel = 1200 }")]
    [InlineData("""{"t":"quality","q":"high"}""", "QualityInput { MaxDimension = 1920, JpegQuality = 75 }")]
    [InlineData("""{"t":"power","a":"Reboot"}""", "PowerInput { Action = Reboot }")]
    [InlineData("""{"t":"quality","q":"ultra"}""", null)]
    [InlineData("""{"t":"power","a":"Explode"}""", null)]
    [InlineData("""{"t":"btn","b":1,"down":true,"x":0,"y":0}""", null)]
    [InlineData("""{"t":"key","code":"NoSuchKey","down":true}""", null)]
    [InlineData("""{"t":"nope"}""", null)]
    [InlineData("""[1,2]""", null)]
    [InlineData("""{"t":""", null)]
    public void Remote_input_is_decoded_and_clamped(string json, string? expected) =>
        Assert.Equal(expected, RemoteProtocol.Parse(Encoding.UTF8.GetBytes(json))?.ToString());

    [Theory]
    [InlineData("KeyA", 0x41)]
    [InlineData("Digit7", 0x37)]
    [InlineData("F12", 0x7B)]
    [InlineData("Numpad3", 0x63)]
    [InlineData("ControlLeft", 0xA2)]
    [InlineData("F25", 0)]
    public void Keys_map_to_virtual_key_codes(string code, int vk)
    {
        var input = RemoteProtocol.Parse(Encoding.UTF8.GetBytes($$"""{"t":"key","code":"{{code}}","down":true}"""));
        Assert.Equal(vk, input is KeysInput keys ? keys.Keys.Single().Vk : 0);
    }

    [Fact]
    public void Socket_url_is_same_origin_wss_with_the_id_escaped() =>
        Assert.Equal("wss://portal.test:5295/portal/ws/call/a%20b%2Fc",
            RemoteEndpoints.SocketUrl("https://portal.test:5295/", RemoteEndpoints.CallPath, "a b/c"));

    [Fact]
    public void Inventory_formats_hardware_and_exports_neutralised_csv()
    {
        // An empty CPU model shows as a dash. 16384 MB shows as 16 GB. 50 GB free of 200 GB is 75%
        // used. A zero-size disk reads 0% rather than dividing by zero.
        var row = new ComputerRow("c1", "PC-1", "online", "Windows", "11", "1.2", null, 10, 20, "10.0.0.5");
        var model = new InventoryModel(new ComputerDetailData(row, "", 8, 16384,
            [new DiskData("C:", 200, 50), new DiskData("D:", 0, 0)], "GPU X",
            [new SoftwareEntryData("=cmd|calc", "1.0", "Evil", "20240131"), new SoftwareEntryData("7-Zip", "", "Igor", "")]));

        Assert.Equal(("—", "8 cores", "16 GB", "200 GB", "50 GB free", 75d), (model.CpuModel, model.CpuCores, model.RamTotal, model.StorageTotal, model.StorageFree, model.StorageUsedPct));
        Assert.Equal([75d, 0d], model.Disks.Select(d => d.UsedPct));
        // The filter matches the publisher, ignoring case.
        Assert.Equal(["7-Zip"], model.FilterSoftware("igor").Select(s => s.Name));
        var csv = InventoryModel.BuildSoftwareCsv(model.Software);
        // A leading "=" gets an apostrophe so a spreadsheet won't run it. An 8-digit date becomes
        // yyyy-MM-dd, and empty fields stay unquoted.
        Assert.Contains("\"'=cmd|calc\",\"1.0\",\"Evil\",\"2024-01-31\"", csv);
        Assert.Contains("\"7-Zip\",,\"Igor\",", csv);
        // The space and "?" each become "_".
        Assert.Equal("PC_1_-software.csv", InventoryModel.CsvFileName("PC 1?"));
    }

    [Theory]
    [InlineData("cpu_pct", ">", 100, "CPU usage can never be above 100%, so this policy would never alert.")]
    [InlineData("ram_pct", ">=", 0, "This policy would alert on every computer all the time.")]
    [InlineData("ram_pct", "~", 50, "Choose a condition.")]
    [InlineData("nope", ">", 50, "Choose what to watch.")]
    [InlineData("disk_free_pct", "<", 10, null)]
    public void Policy_editor_validates_through_policy_text(string metric, string comparator, float threshold, string? message) =>
        Assert.Equal(message, new PolicyEditor("r1", new PolicyCondition(metric, comparator, threshold)).ValidationMessage);

    [Fact]
    public void Offline_policy_saves_as_a_state_and_reads_as_a_sentence()
    {
        var editor = new PolicyEditor();
        editor.Apply(PolicyEditor.Templates.Single(t => t.Condition.Metric == "agent_offline"));
        // The offline template saves as agent_offline == 0 and shows no threshold.
        Assert.Equal(new PolicyCondition("agent_offline", "==", 0), editor.ToCondition());
        Assert.False(editor.IsThresholdVisible);

        var rules = new[] { new AlertRuleData("r1", "cpu_pct", 90, ">", true), new AlertRuleData("r2", "agent_offline", 0, "==", true) };
        var now = DateTimeOffset.UtcNow;
        AlertItemData Alert(string rule, int hoursAgo) => new("a" + hoursAgo, "warning", "m", "PC", now.AddHours(-hoursAgo), false, "c", rule);
        // Two cpu alerts one and two hours old and one offline alert thirty hours old give a count
        // of 2, and the CPU rule reads as a sentence.
        Assert.Equal((2, "CPU usage above 90%"), PolicyStats.Compute([Alert("r1", 1), Alert("r1", 2), Alert("r2", 30)], rules, now));
    }
}
