/*
 * Builds the toolbar's help button with black idle and blue hover brushes and an icon decoded from
 * an embedded PNG at construction. Its hiding IsEnabled property swaps to slate brushes when
 * disabled and restores black and blue when enabled. This happens only for callers that hold a
 * HelpButton-typed reference.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
#endregion

namespace FENLEVIA.Toolbar
{
    public class HelpButton : BaseButton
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
                    MouseOverColor = Brushes.Blue;
                }
            }
        }
        #endregion

        #region Constructors
        public HelpButton()
        {
            // Setting StandardColor here paints both shapes immediately. MouseOverColor is only
            // stored and takes effect at the next mouse enter.
            if (!IsEnabled)
            {
                StandardColor = Brushes.Silver;
                MouseOverColor = Brushes.Gray;
            }
            else
            {
                StandardColor = Brushes.Black;
                MouseOverColor = Brushes.Blue;
            }
            SetButton(ButtonType.HelpButton);
        }
        #endregion

        protected override void SetButton(ButtonType buttonType)
        {
            base.SetButton(buttonType);
            string imagePath;
            imagePath = "FENLEVIA.Toolbar.Images.help.png";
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

                        // Because of the OnLoad cache option the decoded bitmap holds its own
                        // pixels, so the icon keeps showing after the stream is disposed.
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
