using System.Windows;
using System.Windows.Media;

namespace StyleViewKeypad
{
    /// <summary>
    /// Attached properties of the keypad buttons: Fill is the colour of a button's LED
    /// </summary>
    public static class KeypadButtonProperties
    {
        public static readonly DependencyProperty FillProperty = DependencyProperty.RegisterAttached(
            "Fill", typeof(Brush), typeof(KeypadButtonProperties), new FrameworkPropertyMetadata(Brushes.Transparent));

        public static Brush GetFill(DependencyObject element)
        {
            return (Brush)element.GetValue(FillProperty);
        }

        public static void SetFill(DependencyObject element, Brush value)
        {
            element.SetValue(FillProperty, value);
        }
    }
}
