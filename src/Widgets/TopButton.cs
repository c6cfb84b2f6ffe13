/*
 * A WPF Button subclass that adds three dependency properties, two ImageSource values and a
 * string, so styles and templates can bind to them. Each CLR property wraps GetValue and SetValue
 * on its registered field, and all three default to null. The button adds no behaviour of its own,
 * and how the images and text appear depends on the control template applied to it.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace IHM_RMT.Widgets
{
    public class TopButton : Button
    {
        #region Properties
        public static readonly DependencyProperty ImgSourceProperty = DependencyProperty.Register("ImgSource", typeof(ImageSource), typeof(TopButton), new PropertyMetadata(null));

        public static readonly DependencyProperty Img2SourceProperty = DependencyProperty.Register("Img2Source", typeof(ImageSource), typeof(TopButton), new PropertyMetadata(null));

        public static readonly DependencyProperty TxtSourceProperty = DependencyProperty.Register("TxtSource", typeof(string), typeof(TopButton), new PropertyMetadata(null));

        public ImageSource ImgSource
        {
            get { return (ImageSource)GetValue(ImgSourceProperty); }
            set { SetValue(ImgSourceProperty, value); }
        }

        public ImageSource Img2Source
        {
            get { return (ImageSource)GetValue(Img2SourceProperty); }
            set { SetValue(Img2SourceProperty, value); }
        }

        public string TxtSource
        {
            get { return (string)GetValue(TxtSourceProperty); }
            set { SetValue(TxtSourceProperty, value); }
        }
        #endregion
    }
}
