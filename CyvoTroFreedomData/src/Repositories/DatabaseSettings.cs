using System.ComponentModel;
using System.Linq;

namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Where the repositories keep their data: the mobile database file of the connection in use,
    /// that is the selected database of the default connection (else the first), as the
    /// connection manager opens it. A read that finds a different file than the last one raises
    /// PropertyChanged for DbPath.
    /// </summary>
    public class DatabaseSettings : INotifyPropertyChanged
    {
        private readonly IDatabaseProvider _databaseProvider;
        private string _lastPath;

        public DatabaseSettings(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DbPath
        {
            get
            {
                var connections = _databaseProvider.GetConnectionDatabase().Connections.GetAll();
                var path = (connections.FirstOrDefault(c => c.IsDefault) ?? connections.FirstOrDefault())?.SelectedDatabase?.Path;
                if (_lastPath != null && path != _lastPath)
                {
                    _lastPath = path;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DbPath)));
                }
                _lastPath = path;
                return path;
            }
        }
    }
}
