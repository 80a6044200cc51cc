/*
 * A plain data holder that pairs a text with a numeric locale id.
 */
namespace SydaRio.ViewModels
{
    public class CommandSetString
    {
        public int LocaleId { get; set; }

        public string Text { get; set; }
    }
}
