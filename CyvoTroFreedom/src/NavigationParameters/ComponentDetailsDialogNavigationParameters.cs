using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The component "ComponentDetailsDialog" shows; the dialog closes with a new one holding the
    /// CarriedEdits made meanwhile.
    /// </summary>
    public class ComponentDetailsDialogNavigationParameters : DialogParametersPackage
    {
        public IComponent Component { get => Get<IComponent>(); set => Set(value); }
        public Dictionary<ComponentDefinitionProperty, string> CarriedEdits
        {
            get => Get<Dictionary<ComponentDefinitionProperty, string>>();
            set => Set(value);
        }
    }
}
