using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels
{
    /// <summary>
    /// One saved connection in the connection list, with its check box.
    /// </summary>
    public class ConnectionListItemViewModel : BindableBase
    {
        private bool _isSelected;

        public ConnectionListItemViewModel(Connection connection)
        {
            Connection = connection;
        }

        public Connection Connection { get; }

        public string Name => Connection.Name;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
