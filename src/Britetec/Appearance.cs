using System;
using System.Reflection;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec
{
    /// <summary>
    /// Shared application appearance: images, cursors, colors and fonts.
    /// </summary>
    public class Appearance
    {
        /// <summary>
        /// This is a prefix of all image names in resources
        /// </summary>
        private const string prefix = "Britetec.VidosLite.Bitmaps.";
        private const string suffix = ".png";
        /// <summary>
        /// This is a prefix of all cursor names in resources
        /// </summary>
        private const string prefixCur = "Britetec.VidosLite.Cursors.";
        private const string suffixCur = ".CUR";

        /// <summary>
        /// This is a shared store of loaded images
        /// </summary>
        private static Hashtable images = new Hashtable();

        /// <summary>
        /// This is a default font, that is used in application
        /// </summary>
        private static System.Drawing.Font defaultFont;

        /// <summary>
        /// This field stores assembly reference containing resources
        /// </summary>
        private static Assembly resourceAssembly = typeof(Appearance).Assembly;

        /// <summary>
        /// This is a property used to set resource assembly
        /// </summary>
        public static Assembly ResourceAssembly
        {
            get { return resourceAssembly; }
            // Changing the assembly does not clear the image cache, so images loaded earlier are
            // still returned.
            set { resourceAssembly = value; }
        }

        /// <summary>
        /// This function returns loaded image from resource
        /// </summary>
        public static Image GetImage(string n)
        {
            // The cache is keyed by the name as given. Failed loads are never stored, so they are
            // retried on every call.
            if (images.Contains(n))
                return (Image)images[n];

            try
            {
                Assembly assembly = ResourceAssembly;
                // Image.FromStream needs its stream to stay open for the life of the image, so the
                // stream is not disposed here. A missing resource gives a null stream, which is
                // caught below and returned as null.
                Image image = Image.FromStream(assembly.GetManifestResourceStream(prefix + n));

                images.Add(n, image);

                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This function returns list of available images
        /// </summary>
        public static object[] GetImageList()
        {
            Assembly assembly = ResourceAssembly;
            string[] names = assembly.GetManifestResourceNames();
            ArrayList list = new ArrayList();
            int l = prefix.Length;
            foreach (string name in names)
            {
                if (name.EndsWith(suffix))
                    list.Add(name.Substring(l));
            }

            return list.ToArray();
        }

        /// <summary>
        /// This function returns loaded image list
        /// </summary>
        public static ImageList GetImageList(string n)
        {
            Image img = GetImage(n);
            ImageList list = new ImageList();
            // Each frame is square, with its side equal to the strip height, so AddStrip cuts a
            // 160x32 strip into five 32x32 images. A missing image gives a null img, and this line
            // then throws.
            list.ImageSize = new Size(img.Height, img.Height);
            list.Images.AddStrip(img);

            return list;
        }


        /// <summary>
        /// This is a background color
        /// </summary>
        public static Color BackColor
        {
            get
            {
                return Color.FromArgb(70, 78, 91);
            }
        }

        /// <summary>
        /// This is a selection color
        /// </summary>
        public static Color SelectColor
        {
            get
            {
                return Color.FromArgb(0, 255, 0);
            }
        }

        /// <summary>
        /// This is a color for text-edit button 
        /// </summary>
        public static Color TextBackColor
        {
            get
            {
                return Color.FromArgb(106, 112, 124);
            }
        }

        /// <summary>
        /// This is a color for edit fields
        /// </summary>
        public static Color TextEditBackColor
        {
            get
            {
                return Color.FromArgb(165, 187, 208);
            }
        }

        /// <summary>
        /// This is the light color of 3D border edges
        /// </summary>
        public static Color LightEdgeColor
        {
            get
            {
                return Color.FromArgb(161, 177, 181);
            }
        }

        /// <summary>
        /// This is the dark color of 3D border edges
        /// </summary>
        public static Color DarkEdgeColor
        {
            get
            {
                return Color.FromArgb(32, 41, 51);
            }
        }

        /// <summary>
        /// This is the default font, which is used in application forms
        /// </summary>
        public static Font DefaultFont
        {
            get
            {
                if (defaultFont == null)
                    defaultFont = new Font("Microsoft Sans Serif", 12.2f, FontStyle.Regular, GraphicsUnit.Pixel, (byte)0);

                return defaultFont;
            }
        }

        /// <summary>
        /// This return cursor from resource cursors
        /// </summary>
        public static Cursor GetCursor(string n)
        {
            // from resources
            try
            {
                Assembly assembly = ResourceAssembly;
                // Cursors are not cached, so each call creates a new cursor that belongs to the
                // caller.
                return new Cursor(assembly.GetManifestResourceStream(prefixCur + n));
            }
            catch
            {
                return null;
            }
        }

    }
}
