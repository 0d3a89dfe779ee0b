/*
 * Builds the toolbar's new button with black idle and dark blue hover brushes and loads its icon
 * from an embedded PNG. Unlike the buy, clear, help and save buttons, it has no IsEnabled property
 * of its own, so enabling or disabling it leaves the brushes unchanged.
 */
namespace FENLEVIA.Toolbar {
    #region Using Directives

    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    #endregion

    public class NewButton : BaseButton
    {
        #region Constructors
        public NewButton()
        {
            StandardColor = Brushes.Black;
            MouseOverColor = Brushes.DarkBlue;
            // SetButton is virtual, so this call runs the override below. That override records
            // ButtonType.NewButton through the base method and then sets the icon source.
            SetButton(ButtonType.NewButton);
        }
        #endregion

        protected override void SetButton(ButtonType buttonType)
        {
            base.SetButton(buttonType);
            string imagePath;
            imagePath = "FENLEVIA.Toolbar.Images.new.png";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(imagePath))
            {
                try
                {
                    lock (stream)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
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
