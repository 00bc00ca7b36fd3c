/*
 * Stand-in for WPF's System.Windows.Media, compiled into the library's plain net10.0 target only,
 * where WPF isn't there: the Brush type and the three Brushes that the value objects use as cell
 * colours.
 */
namespace System.Windows.Media
{
    public class Brush
    {
        public string Name { get; }

        public Brush(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class Brushes
    {
        public static Brush Transparent { get; } = new Brush("Transparent");
        public static Brush LightCyan { get; } = new Brush("LightCyan");
        public static Brush LightGreen { get; } = new Brush("LightGreen");
    }
}
