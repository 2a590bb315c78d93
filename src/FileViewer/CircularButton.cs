/*
 * Extends Button with one dependency property, ImageSource, whose CLR wrapper reads and writes the
 * value kept in the property system.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelroZa
{
    // 圆形按钮：以 ImageSource 为按钮图标。
    public class CircularButton : Button
    {
        /// <summary>
        /// Null metadata means the default is null and no change callback runs.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(CircularButton), null);

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
    }
}
