/*
 * Holds one immutable label/value row for the flag details page's property list.
 */
namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    internal class StringKeyValuePair
    {
        public StringKeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }
        public string Key { get; }

        public string Value { get; }
    }
}
