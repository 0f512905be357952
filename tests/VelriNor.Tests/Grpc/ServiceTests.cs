using Google.Protobuf;
using Grpc.Core;
using VelriNor.Server.Grpc;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Grpc;

/// <summary>Each service through its own class, behind the gate, over the real database and the in-memory relays.</summary>
public class ServiceTests(GrpcServiceHost host) : IClassFixture<GrpcServiceHost>
{
    /// <summary>
    /// Every context carries the full gRPC method path, this package prefix followed by
    /// "Service/Method", as the server sees it behind the gate.
    /// </summary>
    private const string V1 = "/velrinor.v1.";

    /// <summary>
    /// Builds a context for the seeded admin with no cancellation. Extra headers are passed through
    /// for streaming calls that need a session token.
    /// </summary>
    private TestCallContext Admin(string method, params (string, string)[] headers) => host.Admin(V1 + method, default, headers);

    [Fact]
    public async Task Login_refresh_and_the_callers_own_account()
    {
        var login = await host.Call<AuthServiceImpl, LoginResponse>(s => s.Login(
            new LoginRequest { Email = PostgresDatabase.AdminEmail, Password = PostgresDatabase.AdminPassword },
            GrpcServiceHost.Anonymous(V1 + "AuthService/Login")));
        var refreshed = await host.Call<AuthServiceImpl, LoginResponse>(s => s.Refresh(
            new RefreshRequest { RefreshToken = login.RefreshToken }, GrpcServiceHost.Anonymous(V1 + "AuthService/Refresh")));
        // A refresh must issue a new refresh token rather than hand back the one it was given.
        Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);

        // A wrong password for an existing account is reported as Unauthenticated.
        var bad = await Assert.ThrowsAsync<RpcException>(() => host.Call<AuthServiceImpl, LoginResponse>(s => s.Login(
            new LoginRequest { Email = PostgresDatabase.AdminEmail, Password = "wrong" }, GrpcServiceHost.Anonymous(V1 + "AuthService/Login"))));
        Assert.Equal(StatusCode.Unauthenticated, bad.StatusCode);

        // The admin context alone decides whose account comes back, since the request itself is
        // empty.
        var me = await host.Call<UserServiceImpl, CurrentUserResponse>(s => s.GetCurrentUser(new(), Admin("UserService/GetCurrentUser")));
        Assert.Equal(PostgresDatabase.AdminEmail, me.Email);
    }

    [Fact]
    public async Task Users_and_roles_are_administered()
    {
        // A local shorthand for calls on the user service, so each step below stays on one line.
        Task<T> U<T>(Func<UserServiceImpl, Task<T>> call) => host.Call<UserServiceImpl, T>(call);
        var catalog = await U(s => s.ListPermissionCatalog(new(), Admin("UserService/ListPermissionCatalog")));
        Assert.Contains(catalog.Permissions, p => p.Code == "computers.view");

        var roleId = (await U(s => s.CreateRole(new CreateRoleRequest { Name = "Helpdesk", PermissionCodes = { "computers.view" } },
            Admin("UserService/CreateRole")))).RoleId;
        // This sets a single permission, which adds to the role's existing codes, so the role now
        // holds two.
        await U(s => s.SetRolePermission(new SetRolePermissionRequest { RoleId = roleId, PermissionCode = "computers.remote_control", Granted = true },
            Admin("UserService/SetRolePermission")));
        var granted = await U(s => s.ListPermissions(new ListPermissionsRequest { RoleId = roleId }, Admin("UserService/ListPermissions")));
        // The codes are sorted before comparing, because the test does not depend on the order the
        // service lists them in.
        Assert.Equal(["computers.remote_control", "computers.view"], granted.Permissions.Where(p => p.Granted).Select(p => p.Code).Order());
        // The plural call replaces the whole set. The copy made below holds only file_transfer,
        // not the two codes granted earlier.
        await U(s => s.SetRolePermissions(new SetRolePermissionsRequest { RoleId = roleId, PermissionCodes = { "computers.file_transfer" } },
            Admin("UserService/SetRolePermissions")));
        // After this rename the role is looked up as "Support", and the copy is made from the
        // renamed role.
        await U(s => s.UpdateRole(new UpdateRoleRequest { RoleId = roleId, Name = "Support", Description = "first line" }, Admin("UserService/UpdateRole")));
        var copyId = (await U(s => s.DuplicateRole(new DuplicateRoleRequest { RoleId = roleId, Name = "Support copy" }, Admin("UserService/DuplicateRole")))).RoleId;
        var roles = await U(s => s.ListRoles(new(), Admin("UserService/ListRoles")));
        Assert.Equal(["computers.file_transfer"], roles.Roles.Single(r => r.RoleId == copyId).PermissionCodes);
        Assert.Equal("first line", roles.Roles.Single(r => r.Name == "Support").Description);

        var created = await U(s => s.CreateUser(new CreateUserRequest
        {
            Email = "tech@grpc.test", DisplayName = "Tech", RoleId = roleId, GeneratePassword = true, MustChangePassword = true
        }, Admin("UserService/CreateUser")));
        Assert.NotEmpty(created.TemporaryPassword);
        // Only the case of the email differs from the user above, so the uniqueness check must
        // ignore case.
        var taken = await Assert.ThrowsAsync<RpcException>(() => U(s => s.CreateUser(new CreateUserRequest
        {
            Email = "TECH@grpc.test", DisplayName = "Again", RoleId = roleId, GeneratePassword = true
        }, Admin("UserService/CreateUser"))));
        Assert.Equal(StatusCode.AlreadyExists, taken.StatusCode);

        var userId = created.UserId;
        await U(s => s.UpdateUser(new UpdateUserRequest { UserId = userId, Email = "tech2@grpc.test", DisplayName = "Tech Two" }, Admin("UserService/UpdateUser")));
        await U(s => s.UpdateUserRole(new UpdateUserRoleRequest { UserId = userId, RoleId = copyId }, Admin("UserService/UpdateUserRole")));
        await U(s => s.SetUserActive(new SetUserActiveRequest { UserId = userId, Active = false }, Admin("UserService/SetUserActive")));
        var users = await U(s => s.ListUsers(new(), Admin("UserService/ListUsers")));
        var tech = users.Users.Single(u => u.UserId == userId);
        // The email, active flag and role each reflect their own update, and MustChangePassword
        // set at creation survives all three updates.
        Assert.Equal(("tech2@grpc.test", false, copyId, true), (tech.Email, tech.IsActive, tech.RoleId, tech.MustChangePassword));

        // The account is reactivated before the reset, so the password change below runs for an
        // active user.
        await U(s => s.SetUserActive(new SetUserActiveRequest { UserId = userId, Active = true }, Admin("UserService/SetUserActive")));
        var reset = await U(s => s.ResetUserPassword(new ResetUserPasswordRequest { UserId = userId }, Admin("UserService/ResetUserPassword")));
        // The change is made in the technician's own context, with this tenant and the new user's
        // id. The reset's temporary password serves as the current password.
        var techContext = new TestCallContext(V1 + "UserService/ChangePassword",
            TestCallContext.Operator(PostgresDatabase.TenantId, Guid.Parse(userId)));
        var changed = await U(s => s.ChangePassword(new ChangePasswordRequest
        {
            CurrentPassword = reset.TemporaryPassword, NewPassword = "A-new-Passw0rd-for-tech!"
        }, techContext));
        // A successful change hands back a fresh access token.
        Assert.NotEmpty(changed.AccessToken);

        // The user, who holds the copy role, is deleted before that role.
        await U(s => s.DeleteUser(new DeleteUserRequest { UserId = userId }, Admin("UserService/DeleteUser")));
        await U(s => s.DeleteRole(new DeleteRoleRequest { RoleId = copyId }, Admin("UserService/DeleteRole")));
        // Deleting the same role twice gives NotFound the second time.
        var gone = await Assert.ThrowsAsync<RpcException>(() => U(s => s.DeleteRole(new DeleteRoleRequest { RoleId = copyId }, Admin("UserService/DeleteRole"))));
        Assert.Equal(StatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task Agents_report_and_the_fleet_is_listed()
    {
        // Enrolment holds to the licence, which fails verification on this install.
        await Assert.ThrowsAsync<VelriNor.Server.Application.Licensing.LicenseLimitException>(() => host.Call<AgentRegistryServiceImpl, EnrollResponse>(
            s => s.Enroll(new EnrollRequest { Hostname = "fleet-pc", EnrollmentToken = PostgresDatabase.EnrollmentToken },
                GrpcServiceHost.Anonymous(V1 + "AgentRegistryService/Enroll"))));
        // The fixture's enrolment supplies the computer id and agent token used by the rest of
        // this test.
        var (computerId, agentToken) = await host.EnrollAsync("fleet-pc");
        var beat = await host.Call<AgentRegistryServiceImpl, HeartbeatResponse>(s => s.Heartbeat(new HeartbeatRequest
        {
            ComputerId = computerId, AgentToken = agentToken, CpuPct = 40, RamPct = 50, AgentVersion = "1.2.3"
        }, GrpcServiceHost.Anonymous(V1 + "AgentRegistryService/Heartbeat")));
        Assert.True(beat.Acknowledged);
        await host.Call<AgentRegistryServiceImpl, Ack>(s => s.ReportInventory(new InventoryReport
        {
            ComputerId = computerId, AgentToken = agentToken,
            Hardware = new HardwareInfo { CpuModel = "Test CPU", CpuCores = 4, RamTotalMb = 8192, Disks = { new DiskInfo { Name = "/", SizeGb = 100, FreeGb = 40 } } },
            Software = { new SoftwareEntry { Name = "Editor", Version = "2.0", InstalledDate = "2026-01-02" } }
        }, GrpcServiceHost.Anonymous(V1 + "AgentRegistryService/ReportInventory")));
        // A heartbeat with the right computer but a wrong agent token is Unauthenticated.
        var stale = await Assert.ThrowsAsync<RpcException>(() => host.Call<AgentRegistryServiceImpl, HeartbeatResponse>(s => s.Heartbeat(
            new HeartbeatRequest { ComputerId = computerId, AgentToken = "stale" }, GrpcServiceHost.Anonymous(V1 + "AgentRegistryService/Heartbeat"))));
        Assert.Equal(StatusCode.Unauthenticated, stale.StatusCode);

        var list = await host.Call<ComputerDirectoryServiceImpl, ListComputersResponse>(s => s.ListComputers(new(), Admin("ComputerDirectoryService/ListComputers")));
        Assert.Equal("fleet-pc", list.Computers.Single(c => c.ComputerId == computerId).Hostname);
        var detail = await host.Call<ComputerDirectoryServiceImpl, ComputerDetailResponse>(s => s.GetComputerDetail(
            new GetComputerDetailRequest { ComputerId = computerId }, Admin("ComputerDirectoryService/GetComputerDetail")));
        Assert.Equal(("Test CPU", "Editor"), (detail.Hardware.CpuModel, detail.Software.Single().Name));

        var summary = await host.Call<DashboardServiceImpl, DashboardSummary>(s => s.GetSummary(new(), Admin("DashboardService/GetSummary")));
        // Other tests in this class enrol computers in the same database, so only a lower bound
        // holds.
        Assert.True(summary.TotalCount >= 1);
        // Only checks that the trend call completes.
        await host.Call<DashboardServiceImpl, FleetTrendResponse>(s => s.GetFleetTrend(new(), Admin("DashboardService/GetFleetTrend")));
    }

    [Fact]
    public async Task Chat_and_alert_rules()
    {
        var (computerId, agentToken) = await host.EnrollAsync("desk-pc");

        var item = await host.Call<ChatServiceImpl, ChatItem>(s => s.SendMessage(
            new SendChatMessageRequest { ComputerId = computerId, Text = "Hello" }, Admin("ChatService/SendMessage")));
        // A message sent by the operator is "out", and the reply carries the computer's hostname.
        Assert.Equal(("out", "Hello", "desk-pc"), (item.Direction, item.Text, item.Hostname));
        var history = await host.Call<ChatServiceImpl, GetChatHistoryResponse>(s => s.GetHistory(
            new GetChatHistoryRequest { ComputerId = computerId }, Admin("ChatService/GetHistory")));
        // The computer was enrolled just above, so its history holds only this message.
        Assert.Equal(item.Id, history.Messages.Single().Id);
        var conversations = await host.Call<ChatServiceImpl, ListConversationsResponse>(s => s.ListConversations(new(), Admin("ChatService/ListConversations")));
        // Other tests leave conversations behind, so the lookup goes by computer id.
        Assert.Equal("Hello", conversations.Conversations.Single(c => c.ComputerId == computerId).LastMessage.Text);
        await host.Call<ChatServiceImpl, MarkChatReadResponse>(s => s.MarkRead(new MarkChatReadRequest { ComputerId = computerId }, Admin("ChatService/MarkRead")));

        await host.Call<AlertServiceImpl, Ack>(s => s.CreateAlertRule(
            new CreateAlertRuleRequest { Metric = "cpu_pct", Comparator = ">", Threshold = 90 }, Admin("AlertService/CreateAlertRule")));
        // Single holds because this is the only rule this class creates, and it is deleted further
        // down.
        var rule = (await host.Call<AlertServiceImpl, ListAlertRulesResponse>(s => s.ListAlertRules(new(), Admin("AlertService/ListAlertRules")))).Rules.Single();
        await host.Call<AlertServiceImpl, Ack>(s => s.UpdateAlertRule(
            new UpdateAlertRuleRequest { RuleId = rule.RuleId, Threshold = 75, IsEnabled = false }, Admin("AlertService/UpdateAlertRule")));
        var updated = (await host.Call<AlertServiceImpl, ListAlertRulesResponse>(s => s.ListAlertRules(new(), Admin("AlertService/ListAlertRules")))).Rules.Single();
        // The update changes threshold and enabled flag but leaves the metric as it was.
        Assert.Equal((75f, false, "cpu_pct"), (updated.Threshold, updated.IsEnabled, updated.Metric));
        // A threshold of 150 is out of range and rejected as InvalidArgument.
        var outOfRange = await Assert.ThrowsAsync<RpcException>(() => host.Call<AlertServiceImpl, Ack>(s => s.UpdateAlertRule(
            new UpdateAlertRuleRequest { RuleId = rule.RuleId, Threshold = 150 }, Admin("AlertService/UpdateAlertRule"))));
        Assert.Equal(StatusCode.InvalidArgument, outOfRange.StatusCode);
        // An unknown metric is rejected on creation.
        var invalid = await Assert.ThrowsAsync<RpcException>(() => host.Call<AlertServiceImpl, Ack>(s => s.CreateAlertRule(
            new CreateAlertRuleRequest { Metric = "disk_io", Comparator = ">", Threshold = 1 }, Admin("AlertService/CreateAlertRule"))));
        Assert.Equal(StatusCode.InvalidArgument, invalid.StatusCode);
        await host.Call<AlertServiceImpl, Ack>(s => s.DeleteAlertRule(new DeleteAlertRuleRequest { RuleId = rule.RuleId }, Admin("AlertService/DeleteAlertRule")));

        // A message from the computer's user raises an alert, which the operator acknowledges.
        await host.Call<AgentRegistryServiceImpl, Ack>(s => s.SendUserMessage(new UserMessageRequest
        {
            ComputerId = computerId, AgentToken = agentToken, Text = "My printer is jammed"
        }, GrpcServiceHost.Anonymous(V1 + "AgentRegistryService/SendUserMessage")));
        // The user's message must raise exactly one unacknowledged alert.
        var alert = (await host.Call<AlertServiceImpl, ListAlertsResponse>(s => s.ListAlerts(
            new ListAlertsRequest { UnacknowledgedOnly = true }, Admin("AlertService/ListAlerts")))).Alerts.Single();
        await host.Call<AlertServiceImpl, Ack>(s => s.AcknowledgeAlert(new AcknowledgeAlertRequest { AlertId = alert.AlertId }, Admin("AlertService/AcknowledgeAlert")));
        // Once acknowledged, the alert drops out of the unacknowledged list.
        Assert.Empty((await host.Call<AlertServiceImpl, ListAlertsResponse>(s => s.ListAlerts(
            new ListAlertsRequest { UnacknowledgedOnly = true }, Admin("AlertService/ListAlerts")))).Alerts);
    }

    [Fact]
    public async Task Deployments_licence_and_server_settings()
    {
        var (computerId, _) = await host.EnrollAsync("deploy-pc");
        // The upload comes in two chunks. The file name and total size appear only on the first.
        // Complete ends the client stream, so UploadPackage can return.
        var chunks = new TestStream<PackageChunk>();
        await chunks.WriteAsync(new PackageChunk { FileName = "setup.msi", SizeBytes = 4, Data = ByteString.CopyFrom(1, 2) });
        await chunks.WriteAsync(new PackageChunk { Data = ByteString.CopyFrom(3, 4) });
        chunks.Complete();
        var package = await host.Call<DeploymentServiceImpl, UploadPackageResponse>(s => s.UploadPackage(chunks, Admin("DeploymentService/UploadPackage")));
        // The reported size is 4, the two-byte payloads of both chunks together.
        Assert.Equal(("setup.msi", 4L), (package.FileName, package.SizeBytes));

        var deploymentId = (await host.Call<DeploymentServiceImpl, CreateDeploymentResponse>(s => s.CreateDeployment(new CreateDeploymentRequest
        {
            Name = "Say hello", PackageType = "script", Script = "echo hello", ComputerIds = { computerId }
        }, Admin("DeploymentService/CreateDeployment")))).DeploymentId;
        var target = await TargetAsync();
        // No agent has run the script, so the target has no exit code yet.
        Assert.Equal(("deploy-pc", false), (target.Hostname, target.HasExitCode));

        // A local function may be called before its declaration. It reads deploymentId from the
        // enclosing scope.
        async Task<DeploymentTargetStatus> TargetAsync() => (await host.Call<DeploymentServiceImpl, ListDeploymentsResponse>(
            s => s.ListDeployments(new(), Admin("DeploymentService/ListDeployments")))).Deployments.Single(d => d.DeploymentId == deploymentId).Targets.Single();

        var status = await host.Call<LicenseServiceImpl, LicenseStatusInfo>(s => s.GetLicenseStatus(new(), Admin("LicenseService/GetLicenseStatus")));
        // This install runs on a trial licence.
        Assert.Equal("trial", status.Type);
        var installation = await host.Call<LicenseServiceImpl, InstallationIdResponse>(s => s.GetInstallationId(new(), Admin("LicenseService/GetInstallationId")));
        // The installation id shown in the status matches the one the dedicated call returns.
        Assert.Equal(status.InstallationId, installation.InstallationId);
        await host.Call<LicenseServiceImpl, LicenseHistoryResponse>(s => s.GetLicenseHistory(new(), Admin("LicenseService/GetLicenseHistory")));
        await host.Call<LicenseServiceImpl, LicensePlansResponse>(s => s.GetLicensePlans(new(), Admin("LicenseService/GetLicensePlans")));
        // Text that does not parse as a licence is rejected as InvalidArgument.
        var rejected = await Assert.ThrowsAsync<RpcException>(() => host.Call<LicenseServiceImpl, ApplyLicenseResponse>(s => s.ApplyLicense(
            new ApplyLicenseRequest { LicenseText = "not a licence" }, Admin("LicenseService/ApplyLicense"))));
        Assert.Equal(StatusCode.InvalidArgument, rejected.StatusCode);

        await host.Call<ServerSettingsServiceImpl, ServerOperationResult>(s => s.UpdateServerSettings(new UpdateServerSettingsRequest
        {
            Organization = new OrganizationSettings { DisplayName = "Grpc Test Org" }
        }, Admin("ServerSettingsService/UpdateServerSettings")));
        var org = await host.Call<ServerSettingsServiceImpl, OrganizationInfo>(s => s.GetOrganization(new(), Admin("ServerSettingsService/GetOrganization")));
        Assert.Equal("Grpc Test Org", org.DisplayName);
        await host.Call<ServerSettingsServiceImpl, ServerSettingsInfo>(s => s.GetServerSettings(new(), Admin("ServerSettingsService/GetServerSettings")));
        // Both operations refuse to run without Confirm and fail with FailedPrecondition.
        // RestartServer is never confirmed here.
        foreach (var unconfirmed in new Func<ServerSettingsServiceImpl, Task<ServerOperationResult>>[]
        {
            s => s.RotateEnrollmentToken(new(), Admin("ServerSettingsService/RotateEnrollmentToken")),
            s => s.RestartServer(new(), Admin("ServerSettingsService/RestartServer")),
        })
            Assert.Equal(StatusCode.FailedPrecondition, (await Assert.ThrowsAsync<RpcException>(() => host.Call(unconfirmed))).StatusCode);
        // With Confirm set, the token rotation goes through.
        Assert.True((await host.Call<ServerSettingsServiceImpl, ServerOperationResult>(s => s.RotateEnrollmentToken(
            new RotateEnrollmentTokenRequest { Confirm = true }, Admin("ServerSettingsService/RotateEnrollmentToken")))).Success);
        // One byte over MaxPfxBytes is enough to be refused with InvalidArgument.
        var tooLarge = await Assert.ThrowsAsync<RpcException>(() => host.Call<ServerSettingsServiceImpl, ServerOperationResult>(s => s.ImportServerCertificate(
            new ImportServerCertificateRequest { Pfx = ByteString.CopyFrom(new byte[ServerSettingsServiceImpl.MaxPfxBytes + 1]) },
            Admin("ServerSettingsService/ImportServerCertificate"))));
        Assert.Equal(StatusCode.InvalidArgument, tooLarge.StatusCode);
        Assert.True((await host.Call<ServerSettingsServiceImpl, ServerOperationResult>(s => s.BackupDatabase(new(), Admin("ServerSettingsService/BackupDatabase")))).Success);
        // The backup just taken must be the only one listed.
        Assert.Single((await host.Call<ServerSettingsServiceImpl, ListBackupsResponse>(s => s.ListBackups(new(), Admin("ServerSettingsService/ListBackups")))).Backups);
    }

    [Fact]
    public async Task Remote_control_is_brokered_and_the_screen_relayed()
    {
        var (computerId, agentToken) = await host.EnrollAsync("screen-pc");
        using var watchEnd = new CancellationTokenSource();
        var invites = new TestStream<SessionInvite>();
        // The agent watches for invites with no principal, identified by the ids in the request.
        // Cancelling watchEnd is the only way this call ends.
        var watch = host.Run<SessionBrokerServiceImpl>(s => s.WatchSessionRequests(
            new WatchSessionRequestsRequest { ComputerId = computerId, AgentToken = agentToken }, invites,
            new TestCallContext(V1 + "SessionBrokerService/WatchSessionRequests", null, watchEnd.Token)));
        await Task.Delay(300); // the agent's invite stream subscribes

        await CarryAsync<SessionBrokerServiceImpl, ScreenFrame, ControlMessage>("remote_control", computerId, agentToken,
            "SessionBrokerService/PublishScreen", (s, i, o, c) => s.PublishScreen(i, o, c),
            "SessionBrokerService/StreamScreen", (s, i, o, c) => s.StreamScreen(i, o, c),
            new ScreenFrame { JpegData = ByteString.CopyFrom(1, 2, 3), Width = 1920, Height = 1080 },
            new ControlMessage { Mouse = new MouseControl { XFraction = 0.5, YFraction = 0.25, LeftDown = true } },
            onPaired: async token =>
            {
                // The invite arrives on the agent's watch with the same token and session type the
                // operator was given.
                var invite = await invites.NextAsync();
                Assert.Equal((token, "remote_control"), (invite.SessionToken, invite.SessionType));
            });

        await watchEnd.CancelAsync();
        // Cancelling the watch surfaces as an OperationCanceledException from the running call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => watch);
    }

    [Fact]
    public async Task Files_terminal_and_voice_are_relayed_between_agent_and_operator()
    {
        var (computerId, agentToken) = await host.EnrollAsync("relay-pc");
        await CarryAsync<FileTransferServiceImpl, FileOpResult, FileOpRequest>("file_transfer", computerId, agentToken,
            "FileTransferService/PublishFileOps", (s, i, o, c) => s.PublishFileOps(i, o, c),
            "FileTransferService/StreamFileOps", (s, i, o, c) => s.StreamFileOps(i, o, c),
            new FileOpResult { DirectoryListing = new DirectoryListing { Path = "C:/", Entries = { new FileEntry { Name = "a.txt", SizeBytes = 3 } } } },
            new FileOpRequest { ListDirectory = new ListDirectoryOp { Path = "C:/" } });
        // The same relay is exercised a second time, with the session ended by dropping the agent
        // instead of closing the console.
        await CarryAsync<FileTransferServiceImpl, FileOpResult, FileOpRequest>("file_transfer", computerId, agentToken,
            "FileTransferService/PublishFileOps", (s, i, o, c) => s.PublishFileOps(i, o, c),
            "FileTransferService/StreamFileOps", (s, i, o, c) => s.StreamFileOps(i, o, c),
            new FileOpResult { Error = new OperationError { Message = "denied" } },
            new FileOpRequest { DownloadFile = new DownloadFileOp { Path = "C:/a.txt" } }, agentLeaves: true);
        await CarryAsync<TerminalServiceImpl, TerminalOutput, TerminalInput>("terminal", computerId, agentToken,
            "TerminalService/PublishTerminal", (s, i, o, c) => s.PublishTerminal(i, o, c),
            "TerminalService/StreamTerminal", (s, i, o, c) => s.StreamTerminal(i, o, c),
            new TerminalOutput { Text = "C:\\> ", IsError = false }, new TerminalInput { CommandLine = "dir" });
        // Audio flows both ways, so the up and down message types are the same.
        await CarryAsync<VoiceCallServiceImpl, AudioChunk, AudioChunk>("voice_call", computerId, agentToken,
            "VoiceCallService/PublishAudio", (s, i, o, c) => s.PublishAudio(i, o, c),
            "VoiceCallService/StreamAudio", (s, i, o, c) => s.StreamAudio(i, o, c),
            new AudioChunk { PcmData = ByteString.CopyFrom(9, 8), SampleRate = 16000, Channels = 1 },
            new AudioChunk { PcmData = ByteString.CopyFrom(7), SampleRate = 16000, Channels = 1 });
    }

    /// <summary>Requests a session of the type, joins the agent half and the operator half, carries one
    /// message each way, checks the pair counts as an active session, then ends it from the operator side,
    /// or drops the agent while the operator's call is idle.</summary>
    private async Task CarryAsync<TService, TUp, TDown>(string sessionType, string computerId, string agentToken,
        string agentMethod, Func<TService, TestStream<TUp>, TestStream<TDown>, ServerCallContext, Task> agentHalf,
        string operatorMethod, Func<TService, TestStream<TDown>, TestStream<TUp>, ServerCallContext, Task> operatorHalf,
        TUp up, TDown down, Func<string, Task>? onPaired = null, bool agentLeaves = false)
        where TService : class where TUp : class where TDown : class
    {
        // Every call gets a fresh token, and the operator and agent halves pair on it.
        var token = (await host.Call<SessionBrokerServiceImpl, SessionResponse>(s => s.RequestSession(
            new SessionRequest { ComputerId = computerId, SessionType = sessionType }, Admin("SessionBrokerService/RequestSession")))).SessionToken;

        // The agent writes TUp into agentIn and reads TDown from agentOut. The operator's streams
        // run the other way.
        var (agentIn, agentOut) = (new TestStream<TUp>(), new TestStream<TDown>());
        using var agentEnd = new CancellationTokenSource();
        // The agent half has no principal and identifies itself through the session-token,
        // computer-id and agent-token headers.
        var agent = host.Run<TService>(s => agentHalf(s, agentIn, agentOut, new TestCallContext(V1 + agentMethod, null, agentEnd.Token,
            ("session-token", token), ("computer-id", computerId), ("agent-token", agentToken))));
        using var operatorEnd = new CancellationTokenSource();
        var (operatorIn, operatorOut) = (new TestStream<TDown>(), new TestStream<TUp>());
        // The operator half runs as the admin, with only the session token to pair on.
        var console = host.Run<TService>(s => operatorHalf(s, operatorIn, operatorOut,
            host.Admin(V1 + operatorMethod, operatorEnd.Token, ("session-token", token))));

        await agentIn.WriteAsync(up);
        // The relay must deliver the same message the other side wrote, in each direction.
        Assert.Equal(up, await operatorOut.NextAsync());
        await operatorIn.WriteAsync(down);
        Assert.Equal(down, await agentOut.NextAsync());
        if (onPaired is not null) await onPaired(token);
        var summary = await host.Call<DashboardServiceImpl, DashboardSummary>(s => s.GetSummary(new(), Admin("DashboardService/GetSummary")));
        // This expects exactly one session, so each earlier CarryAsync call must have ended its
        // session before this one starts.
        Assert.Equal(1, summary.ActiveSessions);

        await (agentLeaves ? agentEnd : operatorEnd).CancelAsync(); // the agent's connection drops, or the console leaves
        // Whichever side leaves, the console's call must end within ten seconds.
        await console.WaitAsync(TimeSpan.FromSeconds(10));
        // A dropped agent surfaces as a cancellation. When the console leaves, the agent's call
        // ends on its own.
        if (agentLeaves)
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => agent);
        else
            await agent.WaitAsync(TimeSpan.FromSeconds(10));
        // Once either side has left, joining again with the same token gives NotFound.
        var ended = await Assert.ThrowsAsync<RpcException>(() => host.Run<TService>(s => operatorHalf(s, new TestStream<TDown>(),
            new TestStream<TUp>(), host.Admin(V1 + operatorMethod, default, ("session-token", token)))));
        Assert.Equal(StatusCode.NotFound, ended.StatusCode);
    }

    [Fact]
    public async Task A_thumbnail_published_by_the_agent_is_watched_by_the_operator()
    {
        var (computerId, agentToken) = await host.EnrollAsync("thumb-pc");
        var frames = new TestStream<ThumbnailFrame>();
        // The frame is published and the stream completed before any operator watches.
        await frames.WriteAsync(new ThumbnailFrame { JpegPayload = ByteString.CopyFrom(4, 5, 6), CapturedAtUnixMs = 1_700_000_000_000 });
        frames.Complete();
        var ack = await host.Call<ThumbnailServiceImpl, Ack>(s => s.PublishThumbnails(frames, new TestCallContext(
            V1 + "ThumbnailService/PublishThumbnails", null, default, ("computer-id", computerId), ("agent-token", agentToken))));
        Assert.True(ack.Success);

        using var watchEnd = new CancellationTokenSource();
        var watched = new TestStream<ThumbnailFrame>();
        // The watch starts after publishing has ended, yet it must still receive the frame
        // published earlier.
        var watch = host.Run<ThumbnailServiceImpl>(s => s.WatchThumbnail(new WatchThumbnailRequest { ComputerId = computerId }, watched,
            host.Admin(V1 + "ThumbnailService/WatchThumbnail", watchEnd.Token)));
        var frame = await watched.NextAsync();
        // The computer id on the frame comes from the agent's headers, not from the frame that was
        // published. The payload bytes 4, 5, 6 read back as "040506".
        Assert.Equal((computerId, "040506", 1_700_000_000_000L), (frame.ComputerId, Convert.ToHexString(frame.JpegPayload.Span), frame.CapturedAtUnixMs));
        await watchEnd.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => watch);
    }
}
