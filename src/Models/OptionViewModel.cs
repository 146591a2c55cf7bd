/*
 * Value and text pair used as one option entry.
 */
namespace Evtaren.Api.Models
{
    public class OptionViewModel
    {
        public string Value { get; set; }
        public string Text { get; set; }
    }
}
