// Stands in for ceTe DynamicPDF's Image: a JPEG, PNG or BMP read from a stream, its top-left
// corner at (x, y), one pixel drawn as `scale` points.
using System;
using System.IO;
using PdfSharp.Drawing;
using ceTe.DynamicPDF.Exceptions;

namespace ceTe.DynamicPDF.PageElements
{
	public class Image : PageElement
	{
		private readonly byte[] _Data;
		private readonly float _X, _Y, _Width, _Height;

		/// <summary>Reads the whole stream, from its start when it can seek.</summary>
		public Image(Stream stream, float x, float y, float scale)
		{
			if (stream.CanSeek) stream.Position = 0;
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				_Data = copy.ToArray();
			}
			_X = x;
			_Y = y;
			try
			{
				using (XImage image = XImage.FromStream(new MemoryStream(_Data)))
				{
					_Width = image.PixelWidth * scale;
					_Height = image.PixelHeight * scale;
				}
			}
			catch (Exception exception)
			{
				throw new ImageFormatException(exception);
			}
		}

		internal override void Draw(XGraphics graphics)
		{
			using (XImage image = XImage.FromStream(new MemoryStream(_Data)))
				graphics.DrawImage(image, _X, _Y, _Width, _Height);
		}
	}
}
