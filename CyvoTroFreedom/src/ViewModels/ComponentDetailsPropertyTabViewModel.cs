/*
 * Holds one tab of component-detail properties for binding: an observable list of property view
 * models, a header, and the currently selected property, which raises change notification when
 * set.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels
{
    public class ComponentDetailsPropertyTabViewModel : BindableBase
    {
        public ObservableCollection<ComponentDetailsPropertyViewModel> Properties { get; } = new ObservableCollection<ComponentDetailsPropertyViewModel>();
        public string Header { get; set; }

        private ComponentDetailsPropertyViewModel _selectedProperty = null;
        public ComponentDetailsPropertyViewModel SelectedProperty { get { return _selectedProperty; } set { SetProperty(ref _selectedProperty, value); } }

        public override string ToString()
        {
            // Gives a debug label such as "General, 3 Properties" for a tab whose header is
            // General and which holds three entries.
            return string.Format("{0}, {1} Properties", Header, Properties.Count);
        }
    }
}
