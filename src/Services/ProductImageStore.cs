/*
 * Shrinks a picture so its longer side is at most 256 pixels, saves it as a JPEG at quality 85 in
 * a product-images folder, and returns only the file name for the database to keep. FullPath and
 * Delete resolve that name against the same folder. ImagesDir is worked out again, and the folder
 * created, on every access, so each method works even before the folder exists. Save and Delete
 * catch every exception: Save signals failure by returning null, and Delete ignores it.
 */
using System.IO;

using System.Drawing;

using System.Drawing.Imaging;



namespace CybeZa.WPF.Services;



/// <summary>Fotoğraf dosyalarını veri klasöründe tutar:

/// küçültülmüş JPEG olarak disk'e yazar, DB'ye sadece dosya adı düşer.</summary>

public static class ProductImageStore

{

    private const int MaxSize = 256;

    private const long JpegQuality = 85L;



    public static string ImagesDir

    {

        get

        {

            string baseDir = CybeZa.WPF.Data.DbConfig.AppDataDir;

            // When the configured data directory is blank, the folder goes next to the
            // application's executable instead.
            string path = string.IsNullOrWhiteSpace(baseDir)

                ? Path.Combine(AppContext.BaseDirectory, "product-images")

                : Path.Combine(baseDir, "product-images");

            Directory.CreateDirectory(path);

            return path;

        }

    }



    /// <summary>Kaynak dosyayı (en fazla 256px) JPEG olarak yazar, dosya adı döner.

    /// Hata olursa null.</summary>

    public static string? Save(int productId, string sourceFile)

    {

        try

        {

            using Image source = Image.FromFile(sourceFile);

            int max = Math.Max(source.Width, source.Height);

            // Example: a 1024x512 image gives max 1024 and ratio 0.25, so it becomes 256x128; an
            // image already within 256 keeps ratio 1.0 and is never enlarged.
            double ratio = max > MaxSize ? (double)MaxSize / max : 1.0;

            // Math.Max(1, …) stops a very thin image, such as 2000x1, from rounding a side down to
            // zero, which Bitmap would reject.
            int nw = Math.Max(1, (int)Math.Round(source.Width * ratio));

            int nh = Math.Max(1, (int)Math.Round(source.Height * ratio));

            using Bitmap scaled = new(nw, nh);

            using (Graphics g = Graphics.FromImage(scaled))

            {

                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                g.DrawImage(source, 0, 0, nw, nh);

            }



            // The name depends only on the product id, so saving again overwrites that product's
            // previous picture.
            string fileName = $"{productId}.jpg";

            string target = Path.Combine(ImagesDir, fileName);

            // First throws if no JPEG encoder is registered; the catch below turns that into null.
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

            using EncoderParameters p = new(1);

            p.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);

            scaled.Save(target, jpeg, p);

            return fileName;

        }

        catch

        {

            // An unreadable file, an unsupported format or a failed write all end here.
            return null;

        }

    }



    public static void Delete(string? fileName)

    {

        if (string.IsNullOrWhiteSpace(fileName)) return;

        try

        {

            string path = Path.Combine(ImagesDir, fileName);

            if (File.Exists(path)) File.Delete(path);

        }

        catch

        {

            // yoksay

        }

    }



    /// <summary>Veritabanındaki dosya adından tam yol döner; yoksa null.</summary>

    public static string? FullPath(string? fileName)

    {

        if (string.IsNullOrWhiteSpace(fileName)) return null;

        string path = Path.Combine(ImagesDir, fileName);

        // A name stored in the database whose file is gone from disk yields null rather than a
        // dangling path.
        return File.Exists(path) ? path : null;

    }

}
