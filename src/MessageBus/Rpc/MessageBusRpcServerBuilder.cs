/*
 * Emits C# source for a message bus server class named after BusName. WriteBus first runs
 * PrepareLocalTopics, then PrepareSubjects for every bus type. The PrepareSubject overrides below
 * append text to three buffers: BodyWriter for extra fields, ConstructorWriter for constructor
 * statements and StartWriter for statements inside OnStartAsync. WriteBus then writes an empty
 * settings class and the server class, copying each buffer into its place, so the buffers must be
 * filled before they are copied. Each bus type becomes a Service_{topic} field and a constructor
 * parameter, and the generated OnStartAsync wires service events, observables, commands, requests
 * and callbacks to the bus before calling the base OnStartAsync.
 */
using System;
using System.Linq;
using System.Reflection;


namespace Platform.MessageBus.Rpc
{
    public class MessageBusRpcServerBuilder : MessageBusRpcBuilder
    {
        public MessageBusRpcServerBuilder( string name ) : base( name ) { }

        public override void WriteBus( System.IO.TextWriter writer )
        {
            PrepareLocalTopics();

            foreach ( var busType in BusTypes )
            {
                PrepareSubjects( busType );
            }

            // For a BusName of Chat this emits ChatMessageBusServerSettings, an empty subclass
            // that serves as the options type of ChatMessageBusServer.
            writer.WriteLine( $"\tpublic class {BusName}MessageBusServerSettings : MessageBusServerSettings" );
            writer.WriteLine( "\t{" );
            writer.WriteLine( "\t}" );
            writer.WriteLine();

            writer.WriteLine( $"\tpublic class {BusName}MessageBusServer : MessageBusServer<{BusName}MessageBusServerSettings>" );
            writer.WriteLine( "\t{" );
            WriteServiceProperties( writer );
            // The event fields gathered in BodyWriter follow the Service_ fields.
            writer.WriteLine(); BodyWriter.Flush();
            writer.Write( BodyWriter.GetStringBuilder().ToString() );
            writer.WriteLine();

            writer.WriteLine( $"\t\tpublic {BusName}MessageBusServer(" );
            writer.WriteLine( "\t\t\tILoggerFactory loggerFactory," );
            writer.WriteLine( "\t\t\tIMessageBusFactory factory," );
            writer.WriteLine( "\t\t\tIMessageBusConverter converter," );
            // The last fixed parameter is written with no line break; each bus type then adds a
            // comma, a newline and its own parameter, and " )" closes the list. With topics Room
            // and User the list ends "settings,", "{Room type} room," and "{User type} user )".
            writer.Write( $"\t\t\tIOptionsMonitor<{BusName}MessageBusServerSettings> settings" );
            foreach ( var busType in BusTypes )
            {
                var topic = busType.GetTopicName();
                writer.WriteLine( "," );
                writer.Write( $"\t\t\t{busType.GetTypeName()} {topic.ToLower()}" );
            }
            writer.WriteLine( " )" );
            writer.WriteLine( "\t\t\t: base(loggerFactory, factory, converter, settings)" );
            writer.WriteLine( "\t\t{" );
            // The Event_ observables from ConstructorWriter come after the Service_ assignments
            // they refer to.
            WriteServiceAssignments( writer );
            writer.WriteLine(); ConstructorWriter.Flush();
            writer.Write( ConstructorWriter.GetStringBuilder().ToString() );
            writer.WriteLine( "\t\t}" );
            writer.WriteLine();

            writer.WriteLine( "\t\tprotected override async Task OnStartAsync(CancellationToken cancellationToken)" );
            writer.WriteLine( "\t\t{" );
            // The generated wiring runs before base.OnStartAsync, and its statements use
            // cancellationToken, the parameter of the generated method.
            StartWriter.Flush();
            writer.Write( StartWriter.GetStringBuilder().ToString() );

            writer.WriteLine( "\t\t\tawait base.OnStartAsync(cancellationToken);" );
            writer.WriteLine( "\t\t}" );
            writer.WriteLine( "\t}" );
        }

        private void WriteServiceProperties( System.IO.TextWriter writer )
        {
            foreach ( var busType in BusTypes )
            {
                var topic = busType.GetTopicName();

                // A topic of Room yields "protected readonly {type} Service_Room;".
                writer.WriteLine( $"\t\tprotected readonly {busType.GetTypeName()} Service_{topic};" );
            }
        }

        private void WriteServiceAssignments( System.IO.TextWriter writer )
        {
            foreach ( var busType in BusTypes )
            {
                var topic = busType.GetTopicName();

                // The right-hand side is the topic lowercased, the same name WriteBus gives the
                // constructor parameter, so Room gives "Service_Room = room;".
                writer.WriteLine( $"\t\t\tService_{topic} = {topic.ToLower()};" );

                // Only a property named exactly MessageBus whose declared type is exactly
                // IMessageBus qualifies, and the generated server then assigns itself to it.
                if ( busType.GetProperties().Any( p => ( p.Name == "MessageBus" ) && ( p.PropertyType == typeof( Abstract.IMessageBus ) ) ) )
                {
                    writer.WriteLine( $"\t\t\tService_{topic}.MessageBus = this;" );
                }
            }
        }

        protected override void PrepareSubjectEvent(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, EventInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();
            // The first generic argument of the handler type is the event args, for example
            // VersionEventArgs for EventHandler<VersionEventArgs>. A non-generic handler has none,
            // and indexing the empty array throws.
            var argsType = info.EventHandlerType.GenericTypeArguments[0].GetTypeName();

            // Local Event 
            BodyWriter.WriteLine( $"\t\tprotected readonly IObservable<{argsType}> Event_{topicName}_{subjectName};" );

            // Wraps the service event as an observable of its args; the add and remove lambdas
            // attach to Service_{topic} only while something is subscribed.
            ConstructorWriter.WriteLine( $"\t\t\tEvent_{topicName}_{subjectName} = Observable" );
            ConstructorWriter.WriteLine( $"\t\t\t\t.FromEventPattern<{argsType}>(h => Service_{topicName}.{info.Name} += h, h => Service_{topicName}.{info.Name} -= h)" );
            ConstructorWriter.WriteLine( $"\t\t\t\t.Select( p => p.EventArgs );" );
            ConstructorWriter.WriteLine();

            // At start, each raised event goes to ProcessOutgoingEventAsync under this topic and
            // subject, and the subscription is passed to AddDisposable.
            StartWriter.WriteLine($"\t\t\tAddDisposable( Event_{topicName}_{subjectName}.Parallel( m => ProcessOutgoingEventAsync(\"{topicName}\",\"{subjectName}\", m, cancellationToken)).Subscribe());" );
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectObservable(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, PropertyInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();

            // This is the same outgoing forwarding as for an event, but the property is already an
            // observable, so no wrapper field is generated.
            StartWriter.WriteLine($"\t\t\tAddDisposable( Service_{topicName}.{info.Name}.Parallel( m => ProcessOutgoingEventAsync(\"{topicName}\",\"{subjectName}\", m, cancellationToken)).Subscribe());");
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectObserver(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, PropertyInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();
            var memberType = info.PropertyType.GenericTypeArguments[0].GetTypeName();

            // Incoming messages that pass the two-argument Is, which means Command messages only,
            // are cast to the property's first generic argument and pushed into the service's
            // observer with OnNext.
            StartWriter.WriteLine($"\t\t\tAddDisposable(IncomingMessages");
            StartWriter.WriteLine($"\t\t\t\t.Where(m => m.Is(\"{topicName}\", \"{subjectName}\"))");
            StartWriter.WriteLine($"\t\t\t\t.Select(m => ({memberType})m.Message.GetContent())");
            StartWriter.WriteLine($"\t\t\t\t.Subscribe(m => Service_{topicName}.{info.Name}.OnNext(m)));" );
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectSubject(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, PropertyInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();
            var memberType = info.PropertyType.GenericTypeArguments[0].GetTypeName();

            // A subject property is wired both ways: matching incoming commands feed OnNext as for
            // an observer, and values the subject emits are sent out as events.
            StartWriter.WriteLine($"\t\t\tAddDisposable(IncomingMessages");
            StartWriter.WriteLine($"\t\t\t\t.Where(m => m.Is(\"{topicName}\", \"{subjectName}\"))");
            StartWriter.WriteLine($"\t\t\t\t.Select(m => ({memberType})m.Message.GetContent())");
            StartWriter.WriteLine($"\t\t\t\t.Subscribe(m => Service_{topicName}.{info.Name}.OnNext(m)));" );
            StartWriter.WriteLine();

            StartWriter.WriteLine($"\t\t\tAddDisposable(Service_{topicName}.{info.Name}.Parallel(m => ProcessOutgoingEventAsync(\"{topicName}\", \"{subjectName}\", m, cancellationToken)).Subscribe());" );
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectCommand(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, MethodInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();

            var contentParameters = info.GetContentParameters( subject );

            StartWriter.WriteLine($"\t\t\tAddDisposable(IncomingMessages");
            StartWriter.WriteLine($"\t\t\t\t.Where(m => m.Is(\"{topicName}\", \"{subjectName}\"))");
            // Doubled braces emit a single brace, opening the handler lambda that the
            // "})).Subscribe());" line closes.
            StartWriter.WriteLine($"\t\t\t\t.Parallel(async m => await ProcessIncomingCommandAsync( \"{topicName}\", \"{subjectName}\", m, async msg => {{");
            // The body is read according to the number of content parameters. None reads nothing,
            // and one casts to Message of that parameter's type. More than one casts to a
            // generated wrapper, for example Message<Command_Room_Post> for subject Post on topic
            // Room.
            if ( contentParameters.Length == 1 )
            {
                StartWriter.WriteLine($"\t\t\t\tvar request = ((Message<{contentParameters[0].ParameterType.GetTypeName()}>)m.Message).Content;" );
            }
            else if ( contentParameters.Length > 1 )
            {
                StartWriter.WriteLine($"\t\t\t\tvar request = ((Message<Command_{topicName}_{subjectName}>)m.Message).Content;" );
            }
            var commandParams = string.Join( ", ", info.GetCommandCallParameters( subject ) );
            // GetCommandCallParameters supplies the arguments, and CreateMethodResultCall supplies
            // the text placed before the service call for this return type.
            StartWriter.WriteLine($"\t\t\t\t{info.ReturnType.CreateMethodResultCall()}Service_{topicName}.{info.Name}( {commandParams} );");
            StartWriter.WriteLine($"\t\t\t\t}})).Subscribe());" );
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectRequestResponse(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, MethodInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();
            var subjectTimeout = info.GetSubjectTimeout();
            // Type.Name is "Task" for Task and "Void" for void, so both count as having no result,
            // while Task<T> (named "Task`1") and any plain type do.
            var hasResult = info.ReturnType.Name != "Task" && info.ReturnType.Name != "Void";

            var contentParameters = info.GetContentParameters( subject );

            StartWriter.WriteLine($"\t\t\tAddDisposable(IncomingMessages");
            // Only Type Request matches here. The timeout is fetched from
            // OptionsMonitor.CurrentValue each time a request arrives, using the subject's own
            // timeout value.
            StartWriter.WriteLine($"\t\t\t\t.Where(m => m.Is(\"{topicName}\", \"{subjectName}\", MessageType.Request))");
            StartWriter.WriteLine($"\t\t\t\t.Parallel(async m => await ProcessIncomingRequestAsync( \"{topicName}\", \"{subjectName}\", m, OptionsMonitor.CurrentValue.GetTimeout({subjectTimeout}), cancellationToken, async (msg,cancelToken) => {{" );
            if ( contentParameters.Length == 1 )
            {
                StartWriter.WriteLine( $"\t\t\t\tvar request = ((Message<{contentParameters[0].ParameterType.GetTypeName()}>)m.Message).Content;" );
            }
            else if ( contentParameters.Length > 1 )
            {
                // Several content parameters arrive packed in a generated
                // Request_{topic}_{subject} class.
                StartWriter.WriteLine($"\t\t\t\tvar request = ((Message<Request_{topicName}_{subjectName}>)m.Message).Content;" );
            }
            var requestParams = string.Join( ", ", info.GetRequestCallParameters( subject ) );
            StartWriter.WriteLine($"\t\t\t\t{info.ReturnType.CreateMethodResultCall()}Service_{topicName}.{info.Name}( {requestParams} );");
            // "result, " is passed to SendResponseAsync only when hasResult, so a void or Task
            // method answers without a result argument.
            StartWriter.Write( $"\t\t\t\tawait SendResponseAsync( m, " );
            if ( hasResult )
            {
                StartWriter.Write( "result, " );
            }
            StartWriter.WriteLine( $"cancelToken );" );
            StartWriter.WriteLine("\t\t\t\t})).Subscribe());");
            StartWriter.WriteLine();
        }

        protected override void PrepareSubjectCallback(Implementation.MessageBusTopicAttribute topic, Implementation.MessageBusSubjectAttribute subject, PropertyInfo info)
        {
            var topicName = info.DeclaringType.GetTopicName();
            var subjectName = info.GetSubjectName();

            var returnType = info.GetCallbackReturnType();

            // A return type whose name starts with "Task", such as Task or Task`1, makes the
            // generated delegate async; otherwise the delegate blocks on the send.
            var isAsync = returnType.Name.StartsWith( "Task" );

            var parameters = info.GetParameters().ToArray();
            var contentParameters = info.GetContentParameters( subject ).ToArray();

            // A null subject or MessageType.None falls back to Request, so a callback defaults to
            // request and response.
            var messageType = subject?.MessageType ?? Abstract.MessageType.None;
            if ( messageType == Abstract.MessageType.None ) messageType = Abstract.MessageType.Request;

            // Suppose Ask(string text, CancellationToken ct) on topic Room returns Task<string>,
            // text is its only content parameter, and it has no host or timeout parameter. The
            // output is then roughly: Service_Room.Ask = async (text, ct) => { var content = text;
            // var result = await GetResponseAsync( "Room", "Ask", content, null, ct ); return
            // ((Message<…>)result.Message).Content; };
            var parameterlist = string.Join( ", ", parameters.Select( p => p.Name ) );
            if ( isAsync )
            {
                StartWriter.WriteLine($"\t\t\tService_{topicName}.{info.Name} = async ({parameterlist}) => {{");
            }
            else
            {
                StartWriter.WriteLine($"\t\t\tService_{topicName}.{info.Name} = ({parameterlist}) => {{");
            }

            if ( contentParameters.Length == 1 )
            {
                StartWriter.WriteLine( $"\t\t\t\tvar content = {contentParameters[0].Name};" );
            }
            else if ( contentParameters.Length > 1 )
            {
                // Several content parameters are packed into a generated
                // {messageType}_{topic}_{subject} object, for example Request_Room_Ask for a
                // Request subject Ask on topic Room.
                StartWriter.WriteLine( $"\t\t\t\tvar content = new {messageType}_{topicName}_{subjectName} {{ {contentParameters.CreateParameterAssignment()} }};" );
            }

            StartWriter.Write( $"\t\t\t\t" );
            // Commands get no reply, so no result variable is declared for them.
            if ( messageType != Abstract.MessageType.Command )
            {
                StartWriter.Write( $"var result = " );
            }
            if ( isAsync )
            {
                StartWriter.Write( $"await " );
            }

            if ( messageType == Abstract.MessageType.Command )
            {
                // With a host name parameter, the message goes to that host through
                // SendCommandToAsync; otherwise SendCommandAsync is used. GetResponseFromAsync and
                // GetResponseAsync follow the same rule.
                if ( info.GetHostNameParameter( subject ) == null )
                {
                    StartWriter.Write( $"SendCommandAsync( \"{topicName}\", \"{subjectName}\", " );
                }
                else
                {
                    StartWriter.Write( $"SendCommandToAsync( {info.GetHostNameParameter( subject ).Name}, \"{topicName}\", \"{subjectName}\", " );
                }
                if ( contentParameters.Length > 0 )
                {
                    StartWriter.Write( $"content, " );
                }
            }
            else
            {
                if ( info.GetHostNameParameter( subject ) == null )
                {
                    StartWriter.Write( $"GetResponseAsync( \"{topicName}\", \"{subjectName}\", " );
                }
                else
                {
                    StartWriter.Write( $"GetResponseFromAsync( {info.GetHostNameParameter( subject ).Name}, \"{topicName}\", \"{subjectName}\", " );
                }
                if ( contentParameters.Length > 0 )
                {
                    StartWriter.Write( $"content, " );
                }

                // Without a timeout parameter, the generated call passes null as the timeout.
                if ( info.GetTimeoutParameter( subject ) == null )
                {
                    StartWriter.Write( $"null, " );
                }
                else
                {
                    StartWriter.Write( $"{info.GetTimeoutParameter( subject ).Name}, " );
                }
            }

            // Without a cancellation parameter, the delegate uses the cancellationToken captured
            // from the generated OnStartAsync.
            if ( info.GetCancellationParameter() == null )
            {
                StartWriter.Write( $"cancellationToken )" );
            }
            else
            {
                StartWriter.Write( $"{info.GetCancellationParameter().Name} )" );
            }

            if ( isAsync )
            {
                StartWriter.WriteLine(";");
            }
            else
            {
                // A synchronous callback waits on the async send with GetAwaiter().GetResult().
                StartWriter.WriteLine(".GetAwaiter().GetResult();");
            }

            // Only Request callbacks return a value. For Task<T> it is the content of
            // result.Message cast to Message of T, and for a plain type it is the same cast using
            // that type. Task and void return nothing.
            if ( messageType == Abstract.MessageType.Request )
            {
                if ( returnType.Name == "Task`1")
                {
                    StartWriter.WriteLine($"\t\t\treturn ((Message<{returnType.GenericTypeArguments[0].GetTypeName()}>)result.Message).Content;");
                }
                else if ( ( returnType.Name != "Task" ) && ( returnType.Name != "Void" ) )
                {
                    StartWriter.WriteLine($"\t\t\treturn ((Message<{returnType.GetTypeName()}>)result.Message).Content;");
                }
            }

            StartWriter.WriteLine( $"\t\t\t}};" );
            StartWriter.WriteLine();
        }
    }
}
