using System.Security.Claims;
using Grpc.Core;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Domain;
using VelriNor.Server.Grpc;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.Grpc;

public class LicenseEnforcementInterceptorTests
{
    /// <summary>A licence state fixed to one evaluation; the operational wait completes on Release().</summary>
    private sealed class FixedLicenseState(LicenseStatus status) : ILicenseState
    {
        /// <summary>
        /// Continuations run asynchronously, so Release doesn't run the waiting call inline on the
        /// test's thread.
        /// </summary>
        private readonly TaskCompletionSource _operational = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<LicenseStatus> GetAsync(CancellationToken ct = default) => Task.FromResult(status);
        public Task<LicenseStatus> RefreshAsync(CancellationToken ct = default) => Task.FromResult(status);
        public LicenseInputs Inputs => LicenseInputs.Empty;
        public void Set(LicenseInputs inputs) { }
        public Task WaitUntilOperationalAsync(CancellationToken ct) => _operational.Task.WaitAsync(ct);
        public SemaphoreSlim EnrollmentLock { get; } = new(1, 1);
        public void Release() => _operational.TrySetResult();
    }

    /// <summary>
    /// Evaluates a trial started trialAgeDays ago. The inline data treats 30 days as an ended trial
    /// and tampered as failed verification.
    /// </summary>
    private static LicenseStatus Evaluate(bool tampered, int trialAgeDays) =>
        LicenseEvaluator.Evaluate(
            new LicenseInputs(new LicensingState { TrialStartedAt = DateTimeOffset.UtcNow.AddDays(-trialAgeDays) },
                Document: null, SeatsUsed: 1, TamperDetected: tampered,
                TamperReason: tampered ? "signature mismatch" : null, ClockRollbackDetected: false),
            new LicensingOptions(), DateTimeOffset.UtcNow);

    /// <summary>
    /// The continuation returns "served", so getting it back means the gate let the call through.
    /// </summary>
    private static Task<string> Unary(LicenseEnforcementInterceptor gate, string method, object request)
        => gate.UnaryServerHandler(request, new TestCallContext(method), (_, _) => Task.FromResult("served"));

    [Theory]
    [InlineData(false, 30)] // trial ended
    [InlineData(true, 0)]   // licence data failed verification
    public async Task Expired_or_tampered_licence_refuses_operator_calls_with_the_trailer(bool tampered, int trialAgeDays)
    {
        var gate = new LicenseEnforcementInterceptor(new FixedLicenseState(Evaluate(tampered, trialAgeDays)));

        // Covers both an ordinary operator call and a session request.
        foreach (var method in new[] { "/velrinor.v1.UserService/ListUsers", "/velrinor.v1.SessionBrokerService/RequestSession" })
        {
            var ex = await Assert.ThrowsAsync<RpcException>(() => Unary(gate, method, new SessionRequest()));
            Assert.Equal(StatusCode.FailedPrecondition, ex.StatusCode);
            Assert.Equal(LicenseEnforcementInterceptor.ExpiredMessage, ex.Status.Detail);
            // The trailer whose key ends in "-license" carries "expired", which tells a licence
            // refusal apart from other failures.
            Assert.Contains(ex.Trailers, t => t.Key.EndsWith("-license") && t.Value == "expired");
        }

        // A duplex operator relay is refused before the service runs.
        var ran = false;
        await Assert.ThrowsAsync<RpcException>(() => gate.DuplexStreamingServerHandler<ControlMessage, ScreenFrame>(
            new TestStream<ControlMessage>(), new TestStream<ScreenFrame>(),
            new TestCallContext("/velrinor.v1.SessionBrokerService/StreamScreen"), (_, _, _) => { ran = true; return Task.CompletedTask; }));
        Assert.False(ran);
    }

    [Theory]
    [InlineData("/velrinor.v1.AuthService/Login")]
    [InlineData("/velrinor.v1.UserService/ChangePassword")]
    [InlineData("/velrinor.v1.LicenseService/ApplyLicense")]
    [InlineData("/velrinor.v1.AgentRegistryService/Heartbeat")]
    [InlineData("/velrinor.v1.AgentCommandService/ReportCommandResult")]
    public async Task Exempt_calls_and_agent_reports_pass_while_expired(string method)
    {
        // The call must pass even when the licence is both tampered and expired.
        var gate = new LicenseEnforcementInterceptor(new FixedLicenseState(Evaluate(tampered: true, trialAgeDays: 30)));
        Assert.Equal("served", await Unary(gate, method, new LoginRequest()));
    }

    [Fact]
    public async Task Agent_reports_stream_through_while_expired()
    {
        var gate = new LicenseEnforcementInterceptor(new FixedLicenseState(Evaluate(tampered: false, trialAgeDays: 30)));
        // An agent's client stream is let through even though the trial has ended.
        var ack = await gate.ClientStreamingServerHandler(new TestStream<ThumbnailFrame>(),
            new TestCallContext("/velrinor.v1.ThumbnailService/PublishThumbnails"),
            (_, _) => Task.FromResult(new Ack { Success = true }));
        Assert.True(ack.Success);
    }

    [Fact]
    public async Task Agent_dispatch_streams_wait_until_the_licence_is_operational()
    {
        var state = new FixedLicenseState(Evaluate(tampered: false, trialAgeDays: 30));
        var gate = new LicenseEnforcementInterceptor(state);
        var ran = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var call = gate.ServerStreamingServerHandler<WatchSessionRequestsRequest, SessionInvite>(
            new WatchSessionRequestsRequest(), new TestStream<SessionInvite>(),
            new TestCallContext("/velrinor.v1.SessionBrokerService/WatchSessionRequests"),
            (_, _, _) => { ran.SetResult(); return Task.CompletedTask; });

        // After 200 ms the call must still be waiting and the service must not have run.
        await Task.Delay(200);
        Assert.False(call.IsCompleted);
        Assert.False(ran.Task.IsCompleted);

        // Making the licence operational lets the waiting call run.
        state.Release();
        await call.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(ran.Task.IsCompleted);
    }
}

public class PasswordChangeRequiredInterceptorTests
{
    /// <summary>
    /// The pwd_change_required claim marks the user who must change their password.
    /// </summary>
    private static readonly ClaimsPrincipal MustChange = new(new ClaimsIdentity(
        [new Claim("sub", Guid.NewGuid().ToString()), new Claim("pwd_change_required", "true")], "test"));

    [Theory]
    [InlineData("/velrinor.v1.UserService/ChangePassword", true)]
    [InlineData("/velrinor.v1.UserService/GetCurrentUser", true)]
    [InlineData("/velrinor.v1.AuthService/Refresh", true)]
    [InlineData("/velrinor.v1.UserService/ListUsers", false)]
    [InlineData("/velrinor.v1.LicenseService/GetLicenseStatus", false)]
    [InlineData("/velrinor.v1.SessionBrokerService/RequestSession", false)]
    public async Task A_user_who_must_change_password_is_refused_all_but_the_change(string method, bool allowed)
    {
        var gate = new PasswordChangeRequiredInterceptor();
        Task<string> Call() => gate.UnaryServerHandler(new ChangePasswordRequest(), new TestCallContext(method, MustChange),
            (_, _) => Task.FromResult("served"));

        if (allowed)
        {
            Assert.Equal("served", await Call());
        }
        else
        {
            var ex = await Assert.ThrowsAsync<RpcException>(Call);
            Assert.Equal(StatusCode.PermissionDenied, ex.StatusCode);
            Assert.Equal(PasswordChangeRequiredInterceptor.DeniedMessage, ex.Status.Detail);
        }
    }

    [Fact]
    public async Task Streams_are_refused_too_and_other_users_pass()
    {
        var gate = new PasswordChangeRequiredInterceptor();
        const string method = "/velrinor.v1.TerminalService/StreamTerminal";
        Task Call(ClaimsPrincipal user) => gate.DuplexStreamingServerHandler<TerminalInput, TerminalOutput>(
            new TestStream<TerminalInput>(), new TestStream<TerminalOutput>(), new TestCallContext(method, user),
            (_, _, _) => Task.CompletedTask);

        Assert.Equal(StatusCode.PermissionDenied, (await Assert.ThrowsAsync<RpcException>(() => Call(MustChange))).StatusCode);
        // A user without the claim passes. Completing without an exception is the check.
        await Call(TestCallContext.Operator(Guid.NewGuid(), Guid.NewGuid()));
    }
}
