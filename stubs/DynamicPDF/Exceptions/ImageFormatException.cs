// Part of the stand-in for ceTe DynamicPDF: raised by PageElements.Image for data PDFsharp cannot read.
using System;

namespace ceTe.DynamicPDF.Exceptions
{
	public class ImageFormatException : Exception
	{
		internal ImageFormatException(Exception inner)
			: base("The image is not a JPEG, PNG or BMP the PDF writer can read: " + inner.Message, inner)
		{
		}
	}
}
