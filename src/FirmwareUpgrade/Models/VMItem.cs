/*
 * A plain pair of strings: a label and a value. The constructor sets both, and both stay writable.
 */
namespace FirmwareUpgrade.Models
{
    public class VMItem
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public VMItem(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }
}
