/*
 * Serves image resources, choosing the content type from the file extension. When a Width or
 * Height query value is an integer, it returns a proportionally scaled copy instead of the stored
 * bytes. The scaled copy is re-encoded with the encoder whose MIME type matches, and the content
 * type is passed by reference so the resize step can change it when it falls back to JPEG.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Drawing;
using System.Drawing.Imaging;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a handler for image resource requests.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The <see cref="Image"/> class conforms to the standardized Dralenex resource
	/// model, and can therefore leverage it's additional features, like dependency trees,
	/// for modific application provisioning.<see cref="StaticResource.ProcessRequest"/>
    /// </para>
    /// </remarks>
    public class Image : StaticResource
    {
        //////////////////////////////////////////////////////////////////////
        // METHODS
        //////////////////////////////////////////////////////////////////////

        public override HttpWriter ProcessRequest()
        {
            int width, height;
            string contentType;

            width = height = -1;
            // Substring(1) drops the leading dot, so photo.png gives image/png; jpg and ico are
            // then mapped to their registered MIME names.
            contentType = "image/" + Path.GetExtension(this.ResourcePathAndName).Substring(1);
            if (contentType == "image/jpg")
            {
                contentType = "image/jpeg";
            }
            else if (contentType == "image/ico")
            {
                contentType = "image/vnd.microsoft.icon";
            }

            // The || short-circuits: when Width parses, Height is never read and stays -1, so a
            // Width value takes precedence over Height.
            if (((int.TryParse(this.QueryString["Width"], out width)) || (int.TryParse(this.QueryString["Height"], out height))))
            {
                IResource resource = this.Configuration.Resources[this.ResourcePathAndName];
                if (resource == null)
                {
                    throw new HttpRedirectException(HttpHandler.NotFound);
                }

                using (ResourceStream resourceStream = resource.Open())
                {
                    return this.ProcessRequest(__Resize(resourceStream, width, height, ref contentType), contentType);
                }
            }
            else
            {
                return this.ProcessRequest(contentType);
            }
        }

        private static byte[] __Resize(ResourceStream resourceStream, int width, int height, ref string contentType)
        {
            Bitmap bitmap = new Bitmap(resourceStream);
            if (width > 0)
            {
                // Width is capped at the source width, so images are never enlarged, and height
                // keeps the ratio with truncation: an 800x600 source with Width=333 gives 333x249,
                // and Width=1000 gives 800x600.
                width = Math.Min(width, bitmap.Width);
                height = (int)Math.Truncate((double)bitmap.Height * ((double)width / (double)bitmap.Width));
            }
            else
            {
                height = Math.Min(height, bitmap.Height);
                // Same ratio rule driven by height: an 800x600 source with Height=300 gives
                // 400x300.
                width = (int)Math.Truncate((double)bitmap.Width * ((double)height / (double)bitmap.Height));
            }

            MemoryStream stream = new MemoryStream();
            Bitmap resizedBitmap = new Bitmap(width, height);
            using (Graphics graphic = Graphics.FromImage(resizedBitmap))
            {
                graphic.InterpolationMode = global::System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphic.DrawImage(bitmap, 0, 0, width, height);
            }
            bitmap.Dispose();

            // Now, convert to memory stream, and write to the stream object.
            foreach (ImageCodecInfo encoder in ImageCodecInfo.GetImageEncoders())
            {
                if (encoder.MimeType.Equals(contentType, StringComparison.OrdinalIgnoreCase))
                {
                    resizedBitmap.Save(stream, encoder, null);
                    break;
                }
            }
            // An empty stream means no installed encoder matched the MIME type, so the image is
            // saved as JPEG and the caller's content type is updated to match.
            if (stream.Length == 0L)
            {
                resizedBitmap.Save(stream, ImageFormat.Jpeg);
                contentType = "image/jpeg";
            }

            resizedBitmap.Dispose();
            return stream.ToArray();
        }
    }
}
