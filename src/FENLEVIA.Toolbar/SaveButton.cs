/*
 * Builds the toolbar's save button with black idle and dark green hover brushes and an icon
 * decoded from an embedded PNG. A hiding IsEnabled property switches to slate brushes when
 * disabled and back to black and dark green when enabled.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
#endregion

namespace FENLEVIA.Toolbar
{
    public class SaveButton : BaseButton
    {
        #region Properties
        public new bool IsEnabled
        {
            get
            {
                return base.IsEnabled;
            }
            set
            {
                base.IsEnabled = value;
                if (!value)
                {
                    StandardColor = Brushes.SlateGray;
                    MouseOverColor = Brushes.DarkSlateGray;
                }
                else
                {
                    StandardColor = Brushes.Black;
                    MouseOverColor = Brushes.DarkGreen;
                }
            }
        }
        #endregion

        /// <summary>
        /// Unlike the constructors that test IsEnabled, this one always starts with the enabled
        /// brushes. These match the pair the IsEnabled setter applies for true.
        /// </summary>
        public SaveButton()
        {
            StandardColor = Brushes.Black;
            MouseOverColor = Brushes.DarkGreen;
            SetButton(ButtonType.SaveButton);
        }

        protected override void SetButton(ButtonType buttonType)
        {
            base.SetButton(buttonType);
            string imagePath;
            imagePath = "FENLEVIA.Toolbar.Images.save.png";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(imagePath))
            {
                try
                {
                    lock (stream)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the full image during EndInit. Without it the bitmap could
                        // try to read the stream after the using block has disposed it.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = stream;
                        bmp.EndInit();

                        this._icon.Source = bmp;
                    }
                }
                catch (Exception exception)
                {
                    throw exception;
                }
            }
        }
    }
}
