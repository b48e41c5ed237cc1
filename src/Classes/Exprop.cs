/*
 * Defines three string-valued WPF attached properties, Compass, Status and SeatID, that can be set
 * on any UIElement, plus plain string constants. Each Get/Set pair reads or writes the element's
 * value through its registered DependencyProperty, and every property stays null until it is set.
 */
namespace CyleLio.Classes
{
    using System.Windows;

    public class Exprop
    {
        /// <summary>
        /// XAML reaches this property through SetCompass and GetCompass, which are matched by the
        /// registered name "Compass".
        /// </summary>
        public static readonly DependencyProperty Compass = DependencyProperty.RegisterAttached("Compass", typeof(string), typeof(Exprop), new PropertyMetadata(null));

        public static readonly DependencyProperty Status = DependencyProperty.RegisterAttached("Status", typeof(string), typeof(Exprop), new PropertyMetadata(null));

        public static readonly DependencyProperty SeatID = DependencyProperty.RegisterAttached("SeatID", typeof(string), typeof(Exprop), new PropertyMetadata(null));

        public const string Bottom = "Bottom";
        public const string Left = "Left";
        public const string Right = "Right";
        public const string Top = "Top";

        /// <summary>
        /// Status accepts any string, so comparisons with these constants must use this exact
        /// spelling, including Unregisterd.
        /// </summary>
        public const string Empty = "Empty";
        public const string Using = "Using";
        public const string Unregisterd = "Unregisterd";

        public static void SetCompass(UIElement element, string value)
        {
            element.SetValue(Compass, value);
        }

        public static string GetCompass(UIElement element)
        {
            return (string)element.GetValue(Compass);
        }

        public static void SetStatus(UIElement element, string value)
        {
            element.SetValue(Status, value);
        }

        public static string GetStatus(UIElement element)
        {
            return (string)element.GetValue(Status);
        }

        public static void SetSeatID(UIElement element, string value)
        {
            element.SetValue(SeatID, value);
        }

        public static string GetSeatID(UIElement element)
        {
            return (string)element.GetValue(SeatID);
        }
    }
}
