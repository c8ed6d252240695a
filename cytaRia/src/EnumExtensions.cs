/*
 * Maps enum values to and from the text of their DescriptionAttribute, falling back to the member
 * name.
 */
using System;
using System.ComponentModel;

namespace cytaRia {
	// ReSharper disable UnusedMember.Global
	internal static class EnumExtensions {
		public static string GetDescription(this Enum value) {
			// A value with no single named member, such as a combined flags value, gives no field,
			// so its ToString text is returned.
			var fi = value.GetType().GetField(value.ToString());
			var attribute = fi == null ? null : Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) as DescriptionAttribute;

			if (attribute != null) {
				return attribute.Description;
			}

			return value.ToString();
		}

		public static T GetValueFromDescription<T>(this string description) {
			Type type = typeof(T);
			if (!type.IsEnum) throw new InvalidOperationException();
			foreach (var field in type.GetFields()) {
				var attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
				// A member with a description is matched only by that exact, case-sensitive text
				// and not by its name; input that matches nothing throws ArgumentException.
				if (attribute != null) {
					if (attribute.Description == description)
						return (T)field.GetValue(null);
				}
				else {
					if (field.Name == description)
						return (T)field.GetValue(null);
				}
			}
			throw new ArgumentException("Not found.", "description");
		}
	}
	// ReSharper restore UnusedMember.Global
}
