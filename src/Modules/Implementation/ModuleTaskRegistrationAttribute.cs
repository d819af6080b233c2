/*
 * An attribute that carries registration data for a module task: an optional type, a
 * dependency-injection lifetime and a no-start flag. Each constructor uses Singleton unless a
 * scope is given, and Type stays null when it is omitted.
 */
using System;

namespace Platform.Modules.Implementation
{
	public enum DependencyInjectionRegistrationScope
	{
		Singleton,
		Scoped,
		Transient
	}

	public class ModuleTaskRegistrationAttribute : Attribute
	{
		public ModuleTaskRegistrationAttribute(bool noStart = false)
		{
			NoStart = noStart;
			Scope = DependencyInjectionRegistrationScope.Singleton;
		}
		public ModuleTaskRegistrationAttribute(Type type, bool noStart = false)
		{
			Type = type;
			NoStart = noStart;
			Scope = DependencyInjectionRegistrationScope.Singleton;
		}
		public ModuleTaskRegistrationAttribute(Type type, DependencyInjectionRegistrationScope scope, bool noStart = false)
		{
			Type = type;
			Scope = scope;
			NoStart = noStart;
		}
		public ModuleTaskRegistrationAttribute(DependencyInjectionRegistrationScope scope = DependencyInjectionRegistrationScope.Singleton, bool noStart = false)
		{
			Scope = scope;
			NoStart = noStart;
		}

		/// <summary>
		/// Only stored here; any effect depends on the code that reads the attribute.
		/// </summary>
		public bool NoStart { get; private set; }
		public Type Type { get; private set; }
		public DependencyInjectionRegistrationScope Scope { get; private set; }
	}
}
