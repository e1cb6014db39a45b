/*
 * Attribute that attaches one string Value to a class; AllowMultiple false limits each class to
 * one.
 */
using System;

namespace miriDor.Model.Annotations
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	class ExplicitSQL : Attribute
	{
		public string Value { get; set; }

		public ExplicitSQL(string value)
		{
			Value = value;
		}
	}
}
