/*
 * Declares a CoreItem subclass that adds no fields or parsing of its own.
 */
namespace AssetParser
{
    public class Unreadable : CoreItem
    {
        public Unreadable() { }
    }
}
