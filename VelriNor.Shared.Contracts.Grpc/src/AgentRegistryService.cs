#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace VelriNor.Shared.Contracts.Grpc {
  public static partial class AgentRegistryService
  {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    private static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    private static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    private static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    static readonly string __ServiceName = "velrinor.v1.AgentRegistryService";

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.EnrollRequest> __Marshaller_velrinor_v1_EnrollRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.EnrollRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.EnrollResponse> __Marshaller_velrinor_v1_EnrollResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.EnrollResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest> __Marshaller_velrinor_v1_HeartbeatRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse> __Marshaller_velrinor_v1_HeartbeatResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.InventoryReport> __Marshaller_velrinor_v1_InventoryReport = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.InventoryReport.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.Ack> __Marshaller_velrinor_v1_Ack = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.Ack.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest> __Marshaller_velrinor_v1_UserMessageRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest.Parser));

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.EnrollRequest, global::VelriNor.Shared.Contracts.Grpc.EnrollResponse> __Method_Enroll = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.EnrollRequest, global::VelriNor.Shared.Contracts.Grpc.EnrollResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Enroll",
        __Marshaller_velrinor_v1_EnrollRequest,
        __Marshaller_velrinor_v1_EnrollResponse);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest, global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse> __Method_Heartbeat = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest, global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Heartbeat",
        __Marshaller_velrinor_v1_HeartbeatRequest,
        __Marshaller_velrinor_v1_HeartbeatResponse);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.InventoryReport, global::VelriNor.Shared.Contracts.Grpc.Ack> __Method_ReportInventory = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.InventoryReport, global::VelriNor.Shared.Contracts.Grpc.Ack>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReportInventory",
        __Marshaller_velrinor_v1_InventoryReport,
        __Marshaller_velrinor_v1_Ack);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest, global::VelriNor.Shared.Contracts.Grpc.Ack> __Method_SendUserMessage = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest, global::VelriNor.Shared.Contracts.Grpc.Ack>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendUserMessage",
        __Marshaller_velrinor_v1_UserMessageRequest,
        __Marshaller_velrinor_v1_Ack);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::VelriNor.Shared.Contracts.Grpc.AgentRegistryReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of AgentRegistryService</summary>
    [grpc::BindServiceMethod(typeof(AgentRegistryService), "BindService")]
    public abstract partial class AgentRegistryServiceBase
    {
      /// <summary>
      /// Enrolls an agent with the registry.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::VelriNor.Shared.Contracts.Grpc.EnrollResponse> Enroll(global::VelriNor.Shared.Contracts.Grpc.EnrollRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Sends an agent heartbeat.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse> Heartbeat(global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Reports an agent's inventory.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::VelriNor.Shared.Contracts.Grpc.Ack> ReportInventory(global::VelriNor.Shared.Contracts.Grpc.InventoryReport request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Sends a message to a user.
      /// </summary>
      /// <param name="request">The request received from the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>The response to send back to the client (wrapped by a task).</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::VelriNor.Shared.Contracts.Grpc.Ack> SendUserMessage(global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for AgentRegistryService</summary>
    public partial class AgentRegistryServiceClient : grpc::ClientBase<AgentRegistryServiceClient>
    {
      /// <summary>Creates a new client for AgentRegistryService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public AgentRegistryServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for AgentRegistryService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public AgentRegistryServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      protected AgentRegistryServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      protected AgentRegistryServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Enrolls an agent with the registry.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.EnrollResponse Enroll(global::VelriNor.Shared.Contracts.Grpc.EnrollRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Enroll(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Enrolls an agent with the registry.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.EnrollResponse Enroll(global::VelriNor.Shared.Contracts.Grpc.EnrollRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Enroll, null, options, request);
      }
      /// <summary>
      /// Enrolls an agent with the registry.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.EnrollResponse> EnrollAsync(global::VelriNor.Shared.Contracts.Grpc.EnrollRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return EnrollAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Enrolls an agent with the registry.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.EnrollResponse> EnrollAsync(global::VelriNor.Shared.Contracts.Grpc.EnrollRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Enroll, null, options, request);
      }
      /// <summary>
      /// Sends an agent heartbeat.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse Heartbeat(global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Heartbeat(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Sends an agent heartbeat.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse Heartbeat(global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Heartbeat, null, options, request);
      }
      /// <summary>
      /// Sends an agent heartbeat.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse> HeartbeatAsync(global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return HeartbeatAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Sends an agent heartbeat.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse> HeartbeatAsync(global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Heartbeat, null, options, request);
      }
      /// <summary>
      /// Reports an agent's inventory.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.Ack ReportInventory(global::VelriNor.Shared.Contracts.Grpc.InventoryReport request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ReportInventory(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Reports an agent's inventory.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.Ack ReportInventory(global::VelriNor.Shared.Contracts.Grpc.InventoryReport request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ReportInventory, null, options, request);
      }
      /// <summary>
      /// Reports an agent's inventory.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.Ack> ReportInventoryAsync(global::VelriNor.Shared.Contracts.Grpc.InventoryReport request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ReportInventoryAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Reports an agent's inventory.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.Ack> ReportInventoryAsync(global::VelriNor.Shared.Contracts.Grpc.InventoryReport request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ReportInventory, null, options, request);
      }
      /// <summary>
      /// Sends a message to a user.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.Ack SendUserMessage(global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendUserMessage(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Sends a message to a user.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The response received from the server.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual global::VelriNor.Shared.Contracts.Grpc.Ack SendUserMessage(global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendUserMessage, null, options, request);
      }
      /// <summary>
      /// Sends a message to a user.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.Ack> SendUserMessageAsync(global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendUserMessageAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Sends a message to a user.
      /// </summary>
      /// <param name="request">The request to send to the server.</param>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::VelriNor.Shared.Contracts.Grpc.Ack> SendUserMessageAsync(global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_SendUserMessage, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
      protected override AgentRegistryServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new AgentRegistryServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(AgentRegistryServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_Enroll, serviceImpl.Enroll)
          .AddMethod(__Method_Heartbeat, serviceImpl.Heartbeat)
          .AddMethod(__Method_ReportInventory, serviceImpl.ReportInventory)
          .AddMethod(__Method_SendUserMessage, serviceImpl.SendUserMessage).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, AgentRegistryServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_Enroll, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::VelriNor.Shared.Contracts.Grpc.EnrollRequest, global::VelriNor.Shared.Contracts.Grpc.EnrollResponse>(serviceImpl.Enroll));
      serviceBinder.AddMethod(__Method_Heartbeat, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::VelriNor.Shared.Contracts.Grpc.HeartbeatRequest, global::VelriNor.Shared.Contracts.Grpc.HeartbeatResponse>(serviceImpl.Heartbeat));
      serviceBinder.AddMethod(__Method_ReportInventory, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::VelriNor.Shared.Contracts.Grpc.InventoryReport, global::VelriNor.Shared.Contracts.Grpc.Ack>(serviceImpl.ReportInventory));
      serviceBinder.AddMethod(__Method_SendUserMessage, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::VelriNor.Shared.Contracts.Grpc.UserMessageRequest, global::VelriNor.Shared.Contracts.Grpc.Ack>(serviceImpl.SendUserMessage));
    }

  }
}
#endregion
