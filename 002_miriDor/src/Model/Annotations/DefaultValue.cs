/*
 * Attribute that puts one string default value on a property; it cannot be applied twice to the
 * same property.
 */
using System;

namespace miriDor.Model.Annotations
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	class DefaultValue : Attribute
	{
		public string Value { get; set; }

		public DefaultValue(string value)
		{
			Value = value;
		}
	}
}
