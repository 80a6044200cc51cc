/*
 * Holds two static strings in an internal struct: _safe_false is null and _safe_true is taken from
 * dummy_struct.dummy_string.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;

namespace msclr
{
	internal struct _detail_class
	{
		// Fields
		public static string _safe_false = null;
		public static string _safe_true = _detail_class.dummy_struct.dummy_string;

		// Nested Types
		public struct dummy_struct
		{
			// Fields
			public static readonly string dummy_string = "";
		}
	}
}
