// Stands in for Telerik's DataGridSelectionChangedEventArgs (Telerik.XamarinForms.DataGrid): what a selection change added and removed.
using System;
using System.Collections.Generic;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>The rows (or cells) a selection change added and removed.</summary>
    public class DataGridSelectionChangedEventArgs : EventArgs
    {
        public DataGridSelectionChangedEventArgs(IEnumerable<object> addedItems, IEnumerable<object> removedItems)
        {
            AddedItems = addedItems;
            RemovedItems = removedItems;
        }

        public IEnumerable<object> AddedItems { get; }

        public IEnumerable<object> RemovedItems { get; }
    }
}
