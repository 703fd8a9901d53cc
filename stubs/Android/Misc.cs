// Stand-in for the smaller Android namespaces (Mono.Android) and Java.Lang, which can't be had here.
// Not real Android.
using System.Net;
using System.Text.RegularExpressions;

namespace Android
{
	/// <summary>The platform's own resources.</summary>
	public static class Resource
	{
		public static class Layout
		{
			public const int SimpleSpinnerItem = 0x01090008;
			public const int SimpleSpinnerDropDownItem = 0x01090009;
		}

		public static class String
		{
			public const int Cancel = 0x01040000;
			public const int Ok = 0x0104000a;
		}
	}
}

namespace Android.Graphics
{
	public struct Color
	{
		public Color(int r, int g, int b)
		{
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
		}

		public byte R { get; private set; }
		public byte G { get; private set; }
		public byte B { get; private set; }

		public static Color Gray => new Color(0x88, 0x88, 0x88);

		public override string ToString()
		{
			return string.Format("#{0:x2}{1:x2}{2:x2}", R, G, B);
		}
	}

	public enum TypefaceStyle
	{
		Bold = 1
	}

	public class Typeface
	{
	}
}

namespace Android.Util
{
	public enum ComplexUnitType
	{
		Dip = 1
	}

	public interface IAttributeSet
	{
	}
}

namespace Android.Text
{
	public interface ISpanned : Java.Lang.ICharSequence
	{
	}

	public static class Html
	{
		class Spanned : Java.Lang.String, ISpanned
		{
			public Spanned(string text) : base(text)
			{
			}
		}

		/// <summary>The text of the HTML, its tags taken out.</summary>
		public static ISpanned FromHtml(string source)
		{
			return new Spanned(WebUtility.HtmlDecode(Regex.Replace(source, "<[^>]*>", "")));
		}
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod
	{
	}

	public class LinkMovementMethod : IMovementMethod
	{
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}
}

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		/// <summary>The ids in the app's Resource class are final here, so there is nothing to update.</summary>
		public static void UpdateIdValues()
		{
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
	}
}

namespace Java.Interop
{
	public static class JniEnvironment
	{
	}
}

namespace Java.Lang
{
	public interface ICharSequence
	{
	}

	public class String : ICharSequence
	{
		readonly string _value;

		public String(string value)
		{
			_value = value;
		}

		public override string ToString()
		{
			return _value;
		}
	}
}
