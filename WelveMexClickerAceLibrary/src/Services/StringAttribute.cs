/*
 * Attribute that attaches a single string, read back through Value, to the element it marks.
 */
namespace WelveMex.ClickerAce.Library.Services
{
    public class StringAttribute : System.Attribute
    {
        public StringAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
