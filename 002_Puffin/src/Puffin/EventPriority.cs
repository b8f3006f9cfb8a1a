namespace Puffin
{
    /// <summary>
    /// The priorities of key-down filters. WindowHost walks them from the lowest number up, so an
    /// autofill menu hears a key before the page's base filter.
    /// </summary>
    public enum EventPriority
    {
        AutofillMenu = 0,
        ModalDialogView = 1,
        URLInputSuggestion = 2,
        Base = 3,
    }
}
