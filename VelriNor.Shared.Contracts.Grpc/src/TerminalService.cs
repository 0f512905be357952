#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace VelriNor.Shared.Contracts.Grpc {
  public static partial class TerminalService
  {
    static readonly string __ServiceName = "velrinor.v1.TerminalService";

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> __Marshaller_velrinor_v1_TerminalOutput = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelriNor.Shared.Contracts.Grpc.TerminalInput> __Marshaller_velrinor_v1_TerminalInput = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::VelriNor.Shared.Contracts.Grpc.TerminalInput.Parser));

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput> __Method_PublishTerminal = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "PublishTerminal",
        __Marshaller_velrinor_v1_TerminalOutput,
        __Marshaller_velrinor_v1_TerminalInput);

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> __Method_StreamTerminal = new grpc::Method<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "StreamTerminal",
        __Marshaller_velrinor_v1_TerminalInput,
        __Marshaller_velrinor_v1_TerminalOutput);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::VelriNor.Shared.Contracts.Grpc.TerminalReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of TerminalService</summary>
    [grpc::BindServiceMethod(typeof(TerminalService), "BindService")]
    public abstract partial class TerminalServiceBase
    {
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task PublishTerminal(grpc::IAsyncStreamReader<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> requestStream, grpc::IServerStreamWriter<global::VelriNor.Shared.Contracts.Grpc.TerminalInput> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task StreamTerminal(grpc::IAsyncStreamReader<global::VelriNor.Shared.Contracts.Grpc.TerminalInput> requestStream, grpc::IServerStreamWriter<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> responseStream, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for TerminalService</summary>
    public partial class TerminalServiceClient : grpc::ClientBase<TerminalServiceClient>
    {
      /// <summary>Creates a new client for TerminalService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public TerminalServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for TerminalService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public TerminalServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected TerminalServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected TerminalServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput> PublishTerminal(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return PublishTerminal(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput> PublishTerminal(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_PublishTerminal, null, options);
      }

      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> StreamTerminal(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return StreamTerminal(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput> StreamTerminal(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_StreamTerminal, null, options);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected override TerminalServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new TerminalServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(TerminalServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_PublishTerminal, new grpc::DuplexStreamingServerMethod<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput>(serviceImpl.PublishTerminal))
          .AddMethod(__Method_StreamTerminal, new grpc::DuplexStreamingServerMethod<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput>(serviceImpl.StreamTerminal)).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, TerminalServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_PublishTerminal, serviceImpl == null ? null : new grpc::DuplexStreamingServerMethod<global::VelriNor.Shared.Contracts.Grpc.TerminalOutput, global::VelriNor.Shared.Contracts.Grpc.TerminalInput>(serviceImpl.PublishTerminal));
      serviceBinder.AddMethod(__Method_StreamTerminal, serviceImpl == null ? null : new grpc::DuplexStreamingServerMethod<global::VelriNor.Shared.Contracts.Grpc.TerminalInput, global::VelriNor.Shared.Contracts.Grpc.TerminalOutput>(serviceImpl.StreamTerminal));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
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

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

  }
}
#endregion
