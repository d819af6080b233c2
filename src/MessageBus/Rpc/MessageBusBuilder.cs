/*
 * Collects interface types under named clients and servers, reflects over them, and generates C#
 * source text. That source holds message classes, a converter filled with topic/subject mappings,
 * an initializer that registers services, and the bus classes each named builder writes.
 * AddMessageBus compiles and runs the source with Roslyn scripting and uses the resulting
 * initializer to fill the service collection. Callers must add all client and server service types
 * before calling AddMessageBus or GenerateCode, since generation reads the builder dictionaries
 * only then. If compiling or initializing fails, the generated source is written to a file and the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Platform.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Implementation.Http;
using Platform.MessageBus.Implementation.Tcp;
using Platform.MessageBus.MiddleWare;
using Platform.MessageBus.Models;
using Platform.Modules.Abstract;

namespace Platform.MessageBus.Rpc {
  public class MessageBusBuilder {
    /// <summary>
    /// When true, the generated text is compiled as a script, so its classes stay top-level. When
    /// false, GenerateCode wraps them in the RpcMessageBusBuilder namespace.
    /// </summary>
    private bool scripting = true;
    /// <summary>
    /// Keyed by client name. The key is used as the prefix of generated type names and as the
    /// configuration section name for that client.
    /// </summary>
    private Dictionary<string, MessageBusRpcClientBuilder> ClientBuilders = new Dictionary<string, MessageBusRpcClientBuilder>();
    /// <summary>
    /// Keyed by server name, used the same way as the client keys for generated server types and
    /// their configuration section.
    /// </summary>
    private Dictionary<string, MessageBusRpcServerBuilder> ServerBuilders = new Dictionary<string, MessageBusRpcServerBuilder>();
    /// <summary>
    /// Collects the generated multi-parameter message classes during PrepareMapping. GenerateCode
    /// recreates it on every call, so text never piles up across calls.
    /// </summary>
    private StringWriter ClassWriter;
    /// <summary>
    /// Collects the AddMapping lines that become the body of the generated converter constructor.
    /// Like ClassWriter, it is recreated on each GenerateCode call.
    /// </summary>
    private StringWriter MappingWriter;

    public void AddClientService<TService>( string clientName = "Client" ) {
      this.AddClientService( typeof(TService), clientName );
    }

    public void AddServerService<TService>( string serverName = "Server" ) {
      this.AddServerService( typeof(TService), serverName );
    }

    public void AddClientService( Type type, string clientName = "Client" ) {
      // Creates the builder the first time a name is seen, so repeated calls with the same name
      // add their types to one generated client.
      if ( !this.ClientBuilders.TryGetValue( clientName, out MessageBusRpcClientBuilder builder ) )
        this.ClientBuilders[ clientName ] = builder = new MessageBusRpcClientBuilder( clientName );
      builder.BusTypes.Add( type );
    }

    public void AddServerService( Type type, string serverName = "Server" ) {
      if ( !this.ServerBuilders.TryGetValue( serverName, out MessageBusRpcServerBuilder builder ) )
        this.ServerBuilders[ serverName ] = builder = new MessageBusRpcServerBuilder( serverName );
      builder.BusTypes.Add( type );
    }

    public void AddMessageBus( IServiceCollection serviceCollection, IConfigurationSection configuration ) {
      // The code is generated outside the try block so the catch block can still write it out when
      // compiling or running it fails.
      var code = this.GenerateCode();
      try {
        var assemblies = new List<Assembly>();
        // The executing assembly is referenced so the script can resolve the message bus types it
        // uses, such as IMessageBusInitializer. Each bus type's own assembly is added as well, and
        // Distinct removes repeats.
        assemblies.Add( Assembly.GetExecutingAssembly() );
        assemblies.AddRange(
          this.ClientBuilders.SelectMany( b => b.Value.BusTypes ).Select( t => t.Assembly )
        );
        assemblies.AddRange(
          this.ServerBuilders.SelectMany( b => b.Value.BusTypes ).Select( t => t.Assembly )
        );
        // Create compiles the generated source, and ContinueWith appends an expression that builds
        // the generated initializer. RunAsync is then waited on synchronously, so ReturnValue
        // holds that instance.
        var scriptState = CSharpScript
          .Create( code, ScriptOptions.Default.WithReferences( assemblies.Distinct() ) )
          .ContinueWith<IMessageBusInitializer>( "(IMessageBusInitializer)new RpcMessageBusInitializer()" )
          .RunAsync().GetAwaiter().GetResult();
        // The generated Initialize registers the converter, plus the settings and bus classes for
        // every named server and client.
        scriptState.ReturnValue.Initialize( serviceCollection, configuration );
        serviceCollection.AddSingleton<IMessageBusFactory, MessageBusFactory>();
        serviceCollection.AddTransient<MessageBusTcpTransport>();
        serviceCollection.AddTransient<MessageBusHttpTransport>();
        // Connectors and the client authentication filter are registered only when at least one
        // client name was added.
        if ( this.ClientBuilders.Any() ) {
          serviceCollection.AddTransient<IMessageBusConnector, MessageBusTcpConnector>();
          serviceCollection.AddTransient<IMessageBusConnector, MessageBusHttpConnector>();
          serviceCollection.AddSingleton<IMessageBusClientFilter, ClientAuthenticationFilter>();
        }
        // Listeners and the server authentication filter are registered only when at least one
        // server name was added.
        if ( this.ServerBuilders.Any() ) {
          serviceCollection.AddTransient<IMessageBusListener, MessageBusTcpListener>();
          serviceCollection.AddTransient<IMessageBusListener, MessageBusHttpListener>();
          serviceCollection.AddSingleton<IMessageBusServerFilter, ServerAuthenticationFilter>();
        }
      }
      catch ( Exception ) {
        // The file is named after the entry assembly, so a host loaded from Host.dll produces
        // Host_MessageBus.cs, holding the source that failed.
        SimpleFileLogger.WriteFile( null, Path.GetFileNameWithoutExtension( Assembly.GetEntryAssembly().Location ) + "_MessageBus.cs", code );
        // A bare throw rethrows the original exception with its stack trace, so the caller still
        // sees the failure.
        throw;
      }
    }

    /// <summary>
    /// PrepareMapping must run before WriteMessages and WriteMappings, because those two only copy
    /// out text that PrepareMapping wrote into ClassWriter and MappingWriter.
    /// </summary>
    public string GenerateCode() {
      this.ClassWriter = new StringWriter();
      this.MappingWriter = new StringWriter();
      this.PrepareMapping();
      var writer = new StringWriter();
      this.WriteUsings( writer );
      if ( !this.scripting )
        writer.WriteLine( "namespace RpcMessageBusBuilder" );
      if ( !this.scripting )
        writer.WriteLine( "{" );
      this.WriteInitializer( writer );
      this.WriteMessages( writer );
      this.WriteMappings( writer );
      this.WriteClients( writer );
      this.WriteServers( writer );
      if ( !this.scripting )
        writer.WriteLine( "}" );
      writer.Flush();
      return writer.ToString();
    }

    private void WriteUsings( TextWriter writer ) {
      writer.WriteLine( "using System;" );
      writer.WriteLine( "using System.Collections.Generic;" );
      writer.WriteLine( "using System.Reactive.Linq;" );
      writer.WriteLine( "using System.Reactive.Subjects;" );
      writer.WriteLine( "using System.Threading;" );
      writer.WriteLine( "using System.Threading.Tasks;" );
      writer.WriteLine();
      writer.WriteLine( "using Microsoft.Extensions.Configuration;" );
      writer.WriteLine( "using Microsoft.Extensions.DependencyInjection;" );
      writer.WriteLine( "using Microsoft.Extensions.Logging;" );
      writer.WriteLine( "using Microsoft.Extensions.Options;" );
      writer.WriteLine();
      writer.WriteLine( "using Platform.Modules.Abstract;" );
      writer.WriteLine( "using Platform.Extensions;" );
      writer.WriteLine( "using Platform.MessageBus.Abstract;" );
      writer.WriteLine( "using Platform.MessageBus.Implementation;" );
      writer.WriteLine( "using Platform.MessageBus.Models;" );
      writer.WriteLine();
    }

    private void WriteInitializer( TextWriter writer ) {
      writer.WriteLine( "\tpublic class RpcMessageBusInitializer : IMessageBusInitializer" );
      writer.WriteLine( "\t{" );
      writer.WriteLine( "\t\tpublic void Initialize( IServiceCollection serviceCollection, IConfigurationSection configuration )" );
      writer.WriteLine( "\t\t{" );
      writer.WriteLine( "\t\t\tserviceCollection.AddSingleton<IMessageBusConverter, RpcMessageBusConverter>();" );
      foreach ( var builder in this.ServerBuilders ) {
        // For server name "Server", this emits a Configure call that binds
        // ServerMessageBusServerSettings to the "Server" section, followed by a registration of
        // ServerMessageBusServer as an IModuleTask.
        writer.WriteLine( $"\t\t\tserviceCollection.Configure<{builder.Key}MessageBusServerSettings>(configuration.GetSection(\"{builder.Key}\"));" );
        writer.WriteLine( $"\t\t\tserviceCollection.AddSingleton<IModuleTask,{builder.Key}MessageBusServer>();" );
      }
      foreach ( var builder in this.ClientBuilders ) {
        writer.WriteLine( $"\t\t\tserviceCollection.Configure<{builder.Key}MessageBusClientSettings>(configuration.GetSection(\"{builder.Key}\"));" );
        // The client is registered once as a singleton. The IModuleTask registration and each
        // service-interface registration below cast that same instance, so the generated client
        // class must implement every interface added under its name.
        writer.WriteLine( $"\t\t\tserviceCollection.AddSingleton<{builder.Key}MessageBusClient>();" );
        writer.WriteLine( $"\t\t\tserviceCollection.AddSingleton( p => (IModuleTask)p.GetService<{builder.Key}MessageBusClient>() );" );
        foreach ( var serviceType in builder.Value.BusTypes )
          writer.WriteLine( $"\t\t\tserviceCollection.AddSingleton( p => ({serviceType.GetTypeName()})p.GetService<{builder.Key}MessageBusClient>() );" );
      }
      writer.WriteLine( "\t\t}" );
      writer.WriteLine( "\t}" );
      writer.WriteLine();
    }

    private void WriteMappings( TextWriter writer ) {
      writer.WriteLine( "\tpublic class RpcMessageBusConverter : MessageBusConverter" );
      writer.WriteLine( "\t{" );
      writer.WriteLine( "\t\tpublic RpcMessageBusConverter()" );
      writer.WriteLine( "\t\t{" );
      this.MappingWriter.Flush();
      // Copies everything PrepareMapping wrote as the body of the converter constructor.
      writer.Write( this.MappingWriter.GetStringBuilder().ToString() );
      writer.WriteLine( "\t\t}" );
      writer.WriteLine( "\t}" );
      writer.WriteLine();
    }

    private void WriteMessages( TextWriter writer ) {
      this.ClassWriter.Flush();
      writer.Write( this.ClassWriter.GetStringBuilder().ToString() );
    }

    private void WriteClients( TextWriter writer ) {
      foreach ( var builder in this.ClientBuilders )
        builder.Value.WriteBus( writer );
    }

    private void WriteServers( TextWriter writer ) {
      foreach ( var builder in this.ServerBuilders )
        builder.Value.WriteBus( writer );
    }

    /// <summary>
    /// Distinct makes sure an interface registered on both sides, or under several names, is mapped
    /// once, so its message classes and mappings are not emitted twice.
    /// </summary>
    private void PrepareMapping() {
      var interfaces = this.ServerBuilders
        .SelectMany( b => b.Value.BusTypes ).Concat(
          this.ClientBuilders.SelectMany( b => b.Value.BusTypes )
        ).Distinct();
      foreach ( var type in interfaces )
        this.PrepareMapping( type );
    }

    private void PrepareMapping( Type type ) {
      var topic = type.GetCustomAttribute<MessageBusTopicAttribute>();
      // events
      foreach ( var member in type.GetEvents().Where( e => e.EventHandlerType.IsGenericType ) )
        this.PrepareMapping( topic, member );
      // observable properties
      string[] supports = { "IObservable`1", "IObserver`1", "ISubject`1" };
      // Matching is done by open generic type name, so a property of type IObservable<Order>
      // qualifies and Order becomes its content type.
      foreach ( var member in type.GetProperties().Where( p => supports.Contains( p.PropertyType.Name ) ) )
        this.PrepareMapping( topic, member );
      // methods
      foreach ( var member in type.GetMethods().Where( m => !m.IsSpecialName ) )
        this.PrepareMapping( topic, member );
      // callback properties
      foreach ( var member in type.GetProperties().Where( p => p.PropertyType.Name.StartsWith( "Func" ) || p.PropertyType.Name.StartsWith( "Action" ) ) )
        this.PrepareCallbackMapping( topic, member );
    }

    private void PrepareMapping( MessageBusTopicAttribute topic, EventInfo info ) {
      var subject = info.GetCustomAttribute<MessageBusSubjectAttribute>();
      // A subject attribute marked Ignore drops the member. A member with no attribute is still
      // mapped.
      if ( subject?.Ignore ?? false )
        return;
      var topicName = info.DeclaringType.GetTopicName();
      var subjectName = info.GetSubjectName();
      var contentType = info.EventHandlerType.GenericTypeArguments[ 0 ].GetTypeName();
      this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{contentType}>( \"{topicName}\", \"{subjectName}\", MessageType.Command );" );
    }

    private void PrepareMapping( MessageBusTopicAttribute topic, PropertyInfo info ) {
      var subject = info.GetCustomAttribute<MessageBusSubjectAttribute>();
      if ( subject?.Ignore ?? false )
        return;
      var topicName = info.DeclaringType.GetTopicName();
      var subjectName = info.GetSubjectName();
      var contentType = info.PropertyType.GenericTypeArguments[ 0 ].GetTypeName();
      this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{contentType}>( \"{topicName}\", \"{subjectName}\", MessageType.Command );" );
    }

    private void PrepareMapping( MessageBusTopicAttribute topic, MethodInfo info ) {
      var subject = info.GetCustomAttribute<MessageBusSubjectAttribute>();
      if ( subject?.Ignore == true )
        return;
      var topicName = info.DeclaringType.GetTopicName();
      var subjectName = info.GetSubjectName();
      var parameters = info.GetContentParameters( subject );
      // A method becomes a Command only when its attribute says so explicitly. Without an
      // attribute, or with any other message type, it is a Request.
      var messageType = subject?.MessageType == MessageType.Command ? MessageType.Command : MessageType.Request;
      // For more than one content parameter, a wrapper class is generated. For example, with topic
      // name Orders, subject name Place and parameters (int id, string note), the class
      // Request_Orders_Place gets id and note properties and is used as the mapped type.
      if ( parameters.Length > 1 ) {
        this.ClassWriter.WriteLine( $"\tpublic class {messageType}_{topicName}_{subjectName}" );
        this.ClassWriter.WriteLine( "\t{" );
        foreach ( var parameter in parameters )
          this.ClassWriter.WriteLine( $"\t\tpublic {parameter.ParameterType.GetTypeName()} {parameter.Name} {{ get; set; }}" );
        this.ClassWriter.WriteLine( "\t}" );
        this.ClassWriter.WriteLine();
      }
      // With zero parameters the mapping carries no content type. With one parameter, that
      // parameter's type is used directly, and no wrapper class is generated.
      if ( parameters.Length == 0 )
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      else if ( parameters.Length == 1 )
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{parameters[ 0 ].ParameterType.GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      else
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{messageType}_{topicName}_{subjectName}>( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      // Each Request also gets a Response mapping. A Void or Task return maps with no content,
      // Task<Order> maps Order, and any other return type maps as itself.
      if ( messageType == MessageType.Request )
        if ( info.ReturnType.Name == "Void" || info.ReturnType.Name == "Task" )
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
        else if ( info.ReturnType.Name == "Task`1" )
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{info.ReturnType.GenericTypeArguments[ 0 ].GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
        else
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{info.ReturnType.GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
    }

    private void PrepareCallbackMapping( MessageBusTopicAttribute topic, PropertyInfo info ) {
      var subject = info.GetCustomAttribute<MessageBusSubjectAttribute>();
      if ( subject?.Ignore == true )
        return;
      var topicName = info.DeclaringType.GetTopicName();
      var subjectName = info.GetSubjectName();
      // The parameters are turned into an array so their count can be read by Length in the checks
      // below.
      var parameters = info.GetContentParameters( subject ).ToArray();
      var messageType = subject?.MessageType == MessageType.Command ? MessageType.Command : MessageType.Request;
      if ( parameters.Length > 1 ) {
        this.ClassWriter.WriteLine( $"\tpublic class {messageType}_{topicName}_{subjectName}" );
        this.ClassWriter.WriteLine( "\t{" );
        foreach ( var parameter in parameters )
          this.ClassWriter.WriteLine( $"\t\tpublic {parameter.ParameterType.GetTypeName()} {parameter.Name} {{ get; set; }}" );
        this.ClassWriter.WriteLine( "\t}" );
        this.ClassWriter.WriteLine();
      }
      if ( parameters.Length == 0 )
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      else if ( parameters.Length == 1 )
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{parameters[ 0 ].ParameterType.GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      else
        this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{messageType}_{topicName}_{subjectName}>( \"{topicName}\", \"{subjectName}\", MessageType.{messageType} );" );
      // Callbacks follow the same Command and Request rules as methods, but the response type
      // comes from the delegate through GetCallbackReturnType instead of a method return type.
      if ( messageType == MessageType.Request ) {
        var returnType = info.GetCallbackReturnType();
        if ( returnType.Name == "Void" || returnType.Name == "Task" )
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
        else if ( returnType.Name == "Task`1" )
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{returnType.GenericTypeArguments[ 0 ].GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
        else
          this.MappingWriter.WriteLine( $"\t\t\tAddMapping<{returnType.GetTypeName()}>( \"{topicName}\", \"{subjectName}\", MessageType.Response );" );
      }
    }
  }
}
