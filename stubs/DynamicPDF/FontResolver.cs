// Part of the stand-in for ceTe DynamicPDF: PDFsharp finds no font by itself on Linux, so this
// serves TrueType files from /usr/share/fonts (Debian's fonts-liberation, else fonts-dejavu-core)
// for every family asked for; Liberation Sans has Helvetica's metrics.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Fonts;

namespace ceTe.DynamicPDF
{
	internal sealed class FontResolver : IFontResolver
	{
		private static readonly object _Lock = new object();
		private static readonly string[][] _Faces =
		{
			new[] { "LiberationSans-Regular.ttf", "DejaVuSans.ttf" },
			new[] { "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" },
			new[] { "LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf" },
			new[] { "LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf" },
		};
		private readonly Dictionary<string, string> _Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		private FontResolver()
		{
			if (Directory.Exists("/usr/share/fonts"))
				foreach (string path in Directory.GetFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories))
					_Files[Path.GetFileName(path)] = path;
		}

		/// <summary>Sets PDFsharp's font resolver, unless the application has set one.</summary>
		internal static void Install()
		{
			lock (_Lock)
				if (GlobalFontSettings.FontResolver == null)
					GlobalFontSettings.FontResolver = new FontResolver();
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
		{
			string face = Find(_Faces[(bold ? 1 : 0) + (italic ? 2 : 0)]);
			if (face != null)
				return new FontResolverInfo(face);
			face = Find(_Faces[0]);
			if (face != null)
				return new FontResolverInfo(face, bold, italic);
			throw new FileNotFoundException("No TrueType font for '" + familyName + "' under /usr/share/fonts (install fonts-liberation or fonts-dejavu-core).");
		}

		public byte[] GetFont(string faceName)
		{
			return File.ReadAllBytes(faceName);
		}

		private string Find(string[] names)
		{
			foreach (string name in names)
				if (_Files.TryGetValue(name, out string path))
					return path;
			return null;
		}
	}
}
