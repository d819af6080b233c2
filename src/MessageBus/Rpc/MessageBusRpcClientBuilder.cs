/*
 * Generates the source of a client class that implements every bus interface by sending and
 * receiving bus messages. WriteBus first fills the three inherited buffers, topics and then each
 * type's members, and only then writes a settings class and the client class. It places the
 * constructor buffer inside the constructor, the start buffer inside OnStartAsync ahead of the
 * base call, explicit MessageBus properties, and then the body buffer. Each hook writes an
 * explicit interface implementation into BodyWriter, and where messages must flow at run time it
 * also writes a subscription into StartWriter. The buffers are only appended to, so each WriteBus
 * call adds another round of prepared text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Platform.MessageBus.Abstract;
using Platform.MessageBus.Implementation;

namespace Platform.MessageBus.Rpc
{
	public class MessageBusRpcClientBuilder : MessageBusRpcBuilder
	{
		public MessageBusRpcClientBuilder ( String name ) 
			: base ( name ) 
		{
		}

		public override void WriteBus ( TextWriter writer )
		{
			// Filling must happen before copying below. Topics go first, so the dictionary
			// initializer opens the generated constructor body.
			PrepareLocalTopics ();

			foreach ( var type in BusTypes )
				PrepareSubjects ( type );

			writer.WriteLine ( $"\tpublic class {BusName}MessageBusClientSettings : MessageBusClientSettings" );
			writer.WriteLine ( "\t{" );
			writer.WriteLine ( "\t}" );
			writer.WriteLine ();

			// No newline here: each loop pass writes the comma before its type, giving
			// `MessageBusClient<XMessageBusClientSettings>,` then `IA,` then `IB` with no trailing
			// comma. With no types, only the base class is listed.
			writer.Write ( $"\tpublic class {BusName}MessageBusClient : MessageBusClient<{BusName}MessageBusClientSettings>" );
			foreach ( var type in BusTypes )
			{
				writer.WriteLine ( "," );
				writer.Write ( $"\t\t{type.GetTypeName ()}" );
			}
			writer.WriteLine ();
			writer.WriteLine ( "\t{" );
			writer.WriteLine ( $"\t\tpublic {BusName}MessageBusClient(" );
			writer.WriteLine ( $"\t\t\tILoggerFactory loggerFactory," );
			writer.WriteLine ( $"\t\t\tIMessageBusFactory factory," );
			writer.WriteLine ( $"\t\t\tIMessageBusConverter converter," );
			writer.WriteLine ( $"\t\t\tIOptionsMonitor<{BusName}MessageBusClientSettings> settings)" );
			writer.WriteLine ( "\t\t\t: base(loggerFactory, factory, converter, settings)" );
			writer.WriteLine ( "\t\t{" );

			// Flush and then copy the whole StringBuilder, so everything hooks appended ends up in
			// the output.
			ConstructorWriter.Flush ();
			writer.Write ( ConstructorWriter.GetStringBuilder ().ToString () );

			writer.WriteLine ( "\t\t}" );
			writer.WriteLine ();

			writer.WriteLine ( "\t\tprotected override async Task OnStartAsync(CancellationToken cancellationToken)" );
			writer.WriteLine ( "\t\t{" );

			StartWriter.Flush ();
			writer.Write ( StartWriter.GetStringBuilder ().ToString () );

			// Subscriptions from the hooks are set up before the base start runs.
			writer.WriteLine ( "\t\t\tawait base.OnStartAsync(cancellationToken);" );
			writer.WriteLine ( "\t\t}" );
			writer.WriteLine ();
			
			WriteBusProperty( writer );

			BodyWriter.Flush ();
			writer.Write ( BodyWriter.GetStringBuilder ().ToString () );

			writer.WriteLine ( "\t}" );
		}
		
		private void WriteBusProperty ( TextWriter writer )
		{
			// Only a property named MessageBus of exactly IMessageBus qualifies. It gets a getter
			// returning the client itself and a setter that throws. Its type matches none of the
			// shapes in PrepareSubjectProperty, so this is its only implementation unless it is
			// marked Ignore.
			var typeWithBus = BusTypes.Where ( t => t.GetProperties ().Any ( p => p.Name == "MessageBus" && p.PropertyType == typeof ( IMessageBus ) ) );
			
			foreach( var type in typeWithBus )
			{
				writer.WriteLine( $"\t\tIMessageBus {type.GetTypeName()}.MessageBus" );
				writer.WriteLine( "\t\t{" );
				writer.WriteLine( "\t\t\tget => this;" );
				writer.WriteLine( "\t\t\tset => throw new NotImplementedException();" );
				
				writer.WriteLine( "\t\t}" );
				writer.WriteLine();
			}
		}

		protected override void PrepareSubjectIgnored ( MemberInfo info )
		{
			// The client implements the interface, so an ignored member is still written, as a
			// member that is not supported.
			var member = $"{info.DeclaringType.GetTypeName ()}.{info.Name}";
			var notSupported = "throw new NotSupportedException();";

			if( info is MethodInfo method )
				BodyWriter.WriteLine ( $"\t\t{method.ReturnType.GetTypeName ()} {member}( {method.CreateParameterDeclaration ( null )} ) => {notSupported}" );
			if( info is PropertyInfo property )
				BodyWriter.WriteLine ( $"\t\t{property.PropertyType.GetTypeName ()} {member} {{ {( property.CanRead ? $"get => {notSupported} " : "" )}{( property.CanWrite ? $"set => {notSupported} " : "" )}}}" );
			if( info is EventInfo eventInfo )
				BodyWriter.WriteLine ( $"\t\tevent {eventInfo.EventHandlerType.GetTypeName ()} {member} {{ add => {notSupported} remove => {notSupported} }}" );
			BodyWriter.WriteLine ();
		}

		protected override void PrepareSubjectEvent ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, EventInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			// Index 0 is the T of EventHandler<T>; PrepareSubjects only sends events with a
			// generic handler, so the argument exists.
			var typeName = info.EventHandlerType.GenericTypeArguments[ 0 ].GetTypeName ();
			
			// Start code filters incoming messages by topic and subject name. It casts each match
			// to Message<T> and raises the private delegate. AddDisposable registers the
			// subscription with the client.
			StartWriter.WriteLine ( $"\t\t\tAddDisposable(this.IncomingMessages" );
			StartWriter.WriteLine ( $"\t\t\t\t.Where( m => m.Is( \"{topicName}\", \"{name}\" ))" );
			StartWriter.WriteLine ( $"\t\t\t\t.Subscribe(m => ProcessIncomingCommand(\"{topicName}\", \"{name}\", m, msg => {{" );
			StartWriter.WriteLine ( $"\t\t\t\t\tvar content = ((Message<{typeName}>)m.Message).Content;" );
			StartWriter.WriteLine ( $"\t\t\t\t\tEvent_{topicName}_{name}?.Invoke(this, content);" );
			StartWriter.WriteLine ( $"\t\t\t\t}})));" );
			StartWriter.WriteLine ();

			BodyWriter.WriteLine ( $"\t\tevent EventHandler<{typeName}> {info.DeclaringType.GetTypeName ()}.{info.Name}" );
			BodyWriter.WriteLine ( $"\t\t{{" );
			BodyWriter.WriteLine ( $"\t\t\tadd {{ Event_{topicName}_{name} += value; }}" );
			BodyWriter.WriteLine ( $"\t\t\tremove {{ Event_{topicName}_{name} -= value; }}" );
			BodyWriter.WriteLine ( $"\t\t}}" );
			// Backing delegate for the explicit add/remove above. Field names combine topic and
			// subject, so they stay distinct only while those pairs are distinct across types.
			BodyWriter.WriteLine ( $"\t\tprivate EventHandler<{typeName}> Event_{topicName}_{name};" );
			BodyWriter.WriteLine ();
		}
		
		protected override void PrepareSubjectObservable ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			var typeName = info.PropertyType.GenericTypeArguments[ 0 ].GetTypeName ();

			StartWriter.WriteLine ( $"\t\t\tAddDisposable(this.IncomingMessages" );
			StartWriter.WriteLine ( $"\t\t\t\t.Where( m => m.Is( \"{topicName}\", \"{name}\" ))" );
			StartWriter.WriteLine ( $"\t\t\t\t.Subscribe(m => ProcessIncomingCommand(\"{topicName}\", \"{name}\", m, msg => {{" );
			StartWriter.WriteLine ( $"\t\t\t\t\tvar content = ((Message<{typeName}>)m.Message).Content;" );
			// Incoming content is pushed into a private Subject. The property hands out
			// AsObservable, which hides the subject's observer side from consumers.
			StartWriter.WriteLine ( $"\t\t\t\t\tObservable_{topicName}_{name}.OnNext(content);" );
			StartWriter.WriteLine ( $"\t\t\t\t}})));" );
			StartWriter.WriteLine ();

			BodyWriter.WriteLine ($"\t\tIObservable<{typeName}> {info.DeclaringType.GetTypeName()}.{info.Name} => Observable_{topicName}_{name}.AsObservable();" );
			BodyWriter.WriteLine ($"\t\tprivate ISubject<{typeName}> Observable_{topicName}_{name} = new Subject<{typeName}>();" );
			BodyWriter.WriteLine ();
		}
		
		protected override void PrepareSubjectObserver ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			var typeName = info.PropertyType.GenericTypeArguments[ 0 ].GetTypeName ();

			// Consumers push into the private subject through the IObserver property. Start code
			// passes each value through Parallel to ProcessOutgoingEventAsync with this topic and
			// subject.
			StartWriter.WriteLine ( $"\t\t\tAddDisposable(Observer_{topicName}_{name}.Parallel(m => ProcessOutgoingEventAsync(\"{topicName}\", \"{name}\", m, cancellationToken)).Subscribe());" );
			StartWriter.WriteLine ();

			BodyWriter.WriteLine ($"\t\tIObserver<{typeName}> {info.DeclaringType.GetTypeName()}.{info.Name} => Observer_{topicName}_{name};" );
			BodyWriter.WriteLine ($"\t\tprivate ISubject<{typeName}> Observer_{topicName}_{name} = new Subject<{typeName}>();" );
			BodyWriter.WriteLine ();
		}

		protected override void PrepareSubjectSubject ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			var typeName = info.PropertyType.GenericTypeArguments[ 0 ].GetTypeName ();
			
			// A subject property is two-way: its subscribers see incoming messages and what is
			// pushed into it, and only what is pushed into it is published, so an incoming one is
			// not sent out again.
			StartWriter.WriteLine ( $"\t\t\tAddDisposable(IncomingMessages" );
			StartWriter.WriteLine ( $"\t\t\t\t.Where(m => m.Is(\"{topicName}\", \"{name}\"))" );
			// The payload from GetContent is cast to T, so a payload of another type throws in the
			// generated cast.
			StartWriter.WriteLine ( $"\t\t\t\t.Select(m => ({typeName})m.Message.GetContent())" );
			StartWriter.WriteLine ( $"\t\t\t\t.Subscribe(m => Incoming_{topicName}_{name}.OnNext(m)));" );
			StartWriter.WriteLine ();

			StartWriter.WriteLine ( $"\t\t\tAddDisposable(Subject_{topicName}_{name}.Parallel(m => ProcessOutgoingEventAsync(\"{topicName}\", \"{name}\", m, cancellationToken)).Subscribe());" );
			StartWriter.WriteLine ();

			// This is an expression-bodied getter, so each read builds a new Subject.Create
			// wrapper over the same two private subjects.
			BodyWriter.WriteLine ( $"\t\tISubject<{typeName}> {info.DeclaringType.GetTypeName ()}.{info.Name} => Subject.Create<{typeName}>(Subject_{topicName}_{name}, Subject_{topicName}_{name}.Merge(Incoming_{topicName}_{name}));" );
			BodyWriter.WriteLine ( $"\t\tprivate ISubject<{typeName}> Subject_{topicName}_{name} = new Subject<{typeName}>();" );
			BodyWriter.WriteLine ( $"\t\tprivate ISubject<{typeName}> Incoming_{topicName}_{name} = new Subject<{typeName}>();" );
			BodyWriter.WriteLine ();
		}

		protected override void PrepareSubjectCommand ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, MethodInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			var timeout = info.GetSubjectTimeout ();
			// Decided by type name prefix: Task and Task`1 count as async, and void does not. Only
			// async methods get await.
			var isAsync = info.ReturnType.Name.StartsWith ( "Task" );

			BodyWriter.WriteLine ( $"\t\t{info.ReturnType.CreateMethodReturnDeclaration ()} {info.DeclaringType.GetTypeName ()}.{info.Name}( {info.CreateParameterDeclaration ( subject )} )" );
			BodyWriter.WriteLine ( "\t\t{" );

			var definitionParameters = info.GetContentParameters ( subject );

			// Two or more content parameters are packed into a generated Command_{topic}_{name}
			// object. Exactly one is passed directly under its name prefixed with p, so id becomes
			// pid. With none, no content argument is written.
			if( definitionParameters.Length > 1 )
				BodyWriter.WriteLine ( $"\t\t\tvar content = new Command_{topicName}_{name} {{ {definitionParameters.CreateParameterAssignment ()} }};" );

			if( isAsync )
				BodyWriter.Write ( $"\t\t\tawait " );
			else
				BodyWriter.Write ( $"\t\t\t" );

			var hostNameParameter = info.GetHostNameParameter ( subject );

			// A host name parameter picks SendCommandToAsync, with that parameter first; otherwise
			// SendCommandAsync is used.
			if( hostNameParameter != null )
				BodyWriter.Write ( $"SendCommandToAsync( {hostNameParameter.Name}, " );
			else
				BodyWriter.Write ( $"SendCommandAsync( " );

			BodyWriter.Write ( $"\"{topicName}\", \"{name}\", " );
			if( definitionParameters.Length > 1 )
				BodyWriter.Write ( $"content, " );
			if( definitionParameters.Length == 1 )
				BodyWriter.Write ( $"p{definitionParameters[ 0 ].Name}, " );

			var cancellationParameter = info.GetCancellationParameter ();
			if( cancellationParameter == null )
				BodyWriter.Write ( $"CancellationToken.None " );
			else
				BodyWriter.Write ( $"{cancellationParameter.Name} " );

			// Synchronous interface methods block on the send with GetAwaiter().GetResult().
			if( isAsync )
				BodyWriter.Write ( $");" );
			else
				BodyWriter.Write ( $").GetAwaiter().GetResult();" );

			BodyWriter.WriteLine ( "\t\t}" );
			BodyWriter.WriteLine ();
		}

		protected override void PrepareSubjectRequestResponse ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, MethodInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();
			var isAsync = info.ReturnType.Name.StartsWith ( "Task" );

			BodyWriter.WriteLine ( $"\t\t{info.ReturnType.CreateMethodReturnDeclaration ()} {info.DeclaringType.GetTypeName ()}.{info.Name}( {info.CreateParameterDeclaration ( subject )} )" );
			BodyWriter.WriteLine ( "\t\t{" );

			var definitionParameters = info.GetContentParameters ( subject );

			// Same packing rule as commands, but into a generated Request_{topic}_{name} type.
			if( definitionParameters.Length > 1 )
				BodyWriter.WriteLine ( $"\t\t\tvar content = new Request_{topicName}_{name} {{ {definitionParameters.CreateParameterAssignment ()} }};" );

			BodyWriter.Write ( $"\t\t\t{info.ReturnType.CreateMethodResultCall ()}" );

			var hostNameParameter = info.GetHostNameParameter ( subject );

			if( hostNameParameter != null )
				BodyWriter.Write ( $"GetResponseFromAsync( {hostNameParameter.Name}, " );
			else
				BodyWriter.Write ( $"GetResponseAsync( " );

			BodyWriter.Write ( $"\"{topicName}\", \"{name}\", " );

			if( definitionParameters.Length > 1 )
				BodyWriter.Write ( "content, " );
			if( definitionParameters.Length == 1 )
				BodyWriter.Write ( $"p{definitionParameters[ 0 ].Name}, " );

			var timeoutParameter = info.GetTimeoutParameter ( subject );
			// With no timeout parameter, the subject's timeout is written as an argument to the
			// settings' GetTimeout, which runs when the call is made.
			if( timeoutParameter == null )
				BodyWriter.Write ( $"OptionsMonitor.CurrentValue.GetTimeout({info.GetSubjectTimeout()}), " );
			else
				BodyWriter.Write ( $"{timeoutParameter.Name}, " );

			var cancellationParameter = info.GetCancellationParameter ();
			if( cancellationParameter == null )
				BodyWriter.Write ( $"CancellationToken.None " );
			else
				BodyWriter.Write ( $"{cancellationParameter.Name} " );

			if( info.ReturnType.Name.StartsWith ( "Task" ) )
				BodyWriter.Write ( $");" );
			else
				BodyWriter.Write ( $").GetAwaiter().GetResult();" );
			BodyWriter.WriteLine ();

            // Task<Order> returns `((Message<Order>)result.Message).Content`; a plain return type
            // T is cast the same way. Task and void get no return statement.
            if ( info.ReturnType.Name == "Task`1" )
                BodyWriter.WriteLine($"\t\t\treturn ((Message<{info.ReturnType.GenericTypeArguments[0].GetTypeName()}>)result.Message).Content;" );
            else if (info.ReturnType.Name != "Task" && info.ReturnType.Name != "Void")
                BodyWriter.WriteLine($"\t\t\treturn ((Message<{info.ReturnType.GetTypeName()}>)result.Message).Content;" );

            BodyWriter.WriteLine ( $"\t\t}}" );
            BodyWriter.WriteLine();
		}

		protected override void PrepareSubjectCallback ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info )
		{
			var topicName = info.DeclaringType.GetTopicName ();
			var name = info.GetSubjectName ();

			// Callback properties become plain auto-properties, and no bus messages are generated
			// for them.
			BodyWriter.WriteLine ( $"\t\t{info.PropertyType.GetTypeName()} {info.DeclaringType.FullName}.{info.Name} {{ get; set; }}" );
			BodyWriter.WriteLine ();
		}
	}
}
