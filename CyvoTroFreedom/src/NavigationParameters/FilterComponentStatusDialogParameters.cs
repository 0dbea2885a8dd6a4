/*
 * Carries five independent status filter switches to the filter dialog and back in one object;
 * each is a bool kept in the base package through Get and Set.
 */
namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The component-list status filters, to "FilterComponentStatusDialog" and back.
    /// </summary>
    public class FilterComponentStatusDialogParameters : DialogParametersPackage
    {
        public bool FilterEdited { get => Get<bool>(); set => Set(value); }
        public bool FilterLeaking { get => Get<bool>(); set => Set(value); }
        public bool FilterMonitored { get => Get<bool>(); set => Set(value); }
        public bool FilterRepaired { get => Get<bool>(); set => Set(value); }
        public bool FilterUnmonitored { get => Get<bool>(); set => Set(value); }
    }
}
