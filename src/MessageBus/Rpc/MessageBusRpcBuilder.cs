/*
 * Base for generators that reflect over a list of bus interface types and write C# source text
 * into three buffers: constructor code, start-up code and class members. PrepareSubjects reads a
 * type's topic attribute, then passes each of the type's events with a generic handler type, each
 * property and each ordinary method to an abstract hook chosen by member kind and shape, or to
 * PrepareSubjectIgnored when it is marked Ignore. PrepareLocalTopics adds a topic-to-version
 * dictionary to the constructor buffer. WriteBus is left to subclasses, which fill the buffers and
 * then copy them into the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Platform.MessageBus.Implementation;

namespace Platform.MessageBus.Rpc
{
	public abstract class MessageBusRpcBuilder
	{
		/// <summary>
		/// Hooks append to these buffers in the order PrepareSubjects visits members, and WriteBus
		/// later copies each buffer whole into its place in the generated class.
		/// </summary>
		public StringWriter ConstructorWriter;
		public StringWriter StartWriter;
		public StringWriter BodyWriter;

		public abstract void WriteBus ( TextWriter writer );

		public MessageBusRpcBuilder ( String name )
		{
			BusName = name;
			// Starts empty; callers add the interface types before WriteBus, since this list
			// decides every topic and member that is generated.
			BusTypes = new List<Type> ();
			
			ConstructorWriter = new StringWriter ();
			StartWriter = new StringWriter ();
			BodyWriter = new StringWriter ();
		}

		public String BusName { private set; get; }
		
		public List<Type> BusTypes { private set; get; }

		protected virtual void PrepareSubjects ( Type type )
		{
			var topic = type.GetCustomAttribute<MessageBusTopicAttribute>();
			// Rebuilt so hooks never see a null topic: with no attribute on, for example, IOrders,
			// the hooks get Name "IOrders", Version "" and Versions "".
			topic = new MessageBusTopicAttribute( topic?.Name ?? type.Name, topic?.Version ?? "", topic?.Versions ?? "" );
            
			// Events with a non-generic handler, such as plain EventHandler, are skipped outright:
			// they are neither generated nor passed to PrepareSubjectIgnored.
			foreach( var eventInfo in type.GetEvents().Where( e => e.EventHandlerType.IsGenericType ))
			{
				var subject = eventInfo.GetCustomAttribute<MessageBusSubjectAttribute> ();
				
				// A null subject means no attribute, which still generates; only an explicit
				// Ignore keeps the member off the bus.
				if(subject?.Ignore != true)
					PrepareSubjectEvent ( topic, subject, eventInfo );
				else
					PrepareSubjectIgnored( eventInfo );
			}
			
			foreach( var propertyInfo in type.GetProperties())
			{
				var subject = propertyInfo.GetCustomAttribute<MessageBusSubjectAttribute> ();
				if( subject?.Ignore != true )
					PrepareSubjectProperty( topic, subject, propertyInfo );
				else
					PrepareSubjectIgnored( propertyInfo );
			}
			
			// IsSpecialName filters out property accessors and event add/remove methods, which are
			// already handled through their property or event.
			foreach( var methodInfo in type.GetMethods().Where( m => !m.IsSpecialName ))
			{
				var subject = methodInfo.GetCustomAttribute<MessageBusSubjectAttribute> ();
				if( subject?.Ignore != true )
					PrepareSubjectMethod( topic, subject, methodInfo );
				else
					PrepareSubjectIgnored( methodInfo );
			}
		}

		protected virtual void PrepareSubjectProperty ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info )
		{
			// Matches on the type's short name only, so namespace is not checked. These are
			// separate ifs, and a property type that matches none of them gets no code.
			if( info.PropertyType.Name == "IObservable`1" )
				PrepareSubjectObservable( topic, subject, info );
			
			if( info.PropertyType.Name == "IObserver`1" )
				PrepareSubjectObserver( topic, subject, info );
			
			if( info.PropertyType.Name == "ISubject`1" )
				PrepareSubjectSubject( topic, subject, info );
			
			// Prefix match covers Action, Action`1, Func`2 and so on, and also any other type
			// whose name begins with these words.
			if( info.PropertyType.Name.StartsWith( "Action" ) || info.PropertyType.Name.StartsWith( "Func" ))
				PrepareSubjectCallback( topic, subject, info );
		}

		protected virtual void PrepareSubjectMethod ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, MethodInfo info )
		{
			// Only an explicit Command message type takes this path; a null subject or any other
			// message type is generated as request/response.
			if( subject?.MessageType == Abstract.MessageType.Command )
			{
				PrepareSubjectCommand( topic, subject, info );
				return;
			}

			PrepareSubjectRequestResponse( topic, subject, info );
		}
		
		/// <summary>
		/// Called for a member marked Ignore; writes nothing unless a generator must still
		/// implement the member.
		/// </summary>
		protected virtual void PrepareSubjectIgnored ( MemberInfo info )
		{
		}

		protected abstract void PrepareSubjectEvent( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, EventInfo info );
		
		protected abstract void PrepareSubjectObservable ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info );
		
		protected abstract void PrepareSubjectObserver ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info );
		
		protected abstract void PrepareSubjectSubject ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info );
		
		protected abstract void PrepareSubjectCallback ( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, PropertyInfo info );
		
		protected abstract void PrepareSubjectCommand( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, MethodInfo info );
		
		protected abstract void PrepareSubjectRequestResponse( MessageBusTopicAttribute topic, MessageBusSubjectAttribute subject, MethodInfo info );
		
		/// <summary>
		/// Writes only to ConstructorWriter, so it must run before that buffer is copied out. The
		/// name comes from GetTopicName, while the version is read straight from the attribute and
		/// is "" when there is none.
		/// </summary>
		protected void PrepareLocalTopics ()
		{
			ConstructorWriter.WriteLine( "\t\t\tLocalTopics = new Dictionary<string, string>()" );
			ConstructorWriter.WriteLine( "\t\t\t{" );

			foreach( var type in BusTypes )
			{
				var topic = type.GetCustomAttribute<MessageBusTopicAttribute>();
				var name = type.GetTopicName();
				var version = topic?.Version ?? "";
				
				// Doubled braces give literal braces, so topic "Orders" at version "2" becomes the
				// line `{ "Orders", "2" },`. A trailing comma is valid in a collection
				// initializer.
				ConstructorWriter.WriteLine( $"\t\t\t\t{{ \"{name}\", \"{version}\" }}," );
			}

			ConstructorWriter.WriteLine( "\t\t\t};" );
			ConstructorWriter.WriteLine( "" );
		}
	}
}
