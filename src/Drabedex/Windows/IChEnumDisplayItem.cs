namespace Drabedex
{
    // An enum value with the text a combo box shows for it.
    public class IChEnumDisplayItem<T>
    {
        public T Value { get; set; }
        public string DisplayText { get; set; }

        public override string ToString() => DisplayText ?? Value?.ToString() ?? string.Empty;
    }
}
