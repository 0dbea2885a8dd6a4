using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Dynamic;
using System.Linq;
using Cyvotro.Common.Extensions.Object;

namespace CyvoTro.Freedom.Util;
/// <summary>
/// Implementation of my DataTable analog for an ExpandoObject. 
/// </summary>
internal class ExpandoTable : INotifyCollectionChanged, IEnumerable<ExpandoObject>
{
    #region Properties
    /// <summary>
    /// List of columns for the table stored in a custom collection.
    /// </summary>
    public ExpandoTableColumnCollection Columns { get; }

    /// <summary>
    /// Collection of dynamic objects containing the data stored in the table.
    /// </summary>
    public ExpandoTableRowCollection Rows { get; }

    /// <summary>
    /// The name of the table, used when creating embedded views of the table or in reports. 
    /// </summary>
    public string? TableName { get; set; }

    /// <summary>
    /// Determines whether the table contains any rows. 
    /// </summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// Allows index based access to the rows in the table.
    /// </summary>
    /// <param name="i">Zero based index of the row</param>
    public ExpandoTableRow this[int i] => Rows[i];

    #endregion

    #region  ctor

    /// <summary>
    /// Creates an unnamed table with empty column and row collections. 
    /// </summary>
    public ExpandoTable()
    {
        // Both collections receive this table so they can check the row count and raise its change
        // events.
        Columns = new ExpandoTableColumnCollection(this);
        Rows = new ExpandoTableRowCollection(this);
    }

    /// <summary>
    /// Allows to specify a name when constructing an ExpandoClass. 
    /// </summary>
    /// <param name="tableName">The name of the table being constructed. </param>
    public ExpandoTable(string tableName) : this()
    {
        TableName = tableName;
    }

    #endregion

    #region CollectionManagementMethods

    /// <summary>
    /// Used to create a new row that contains the fields defined in the Columns parameter. 
    /// </summary>
    /// <returns>A new ExpandoObject assignable to an ExpandoTableRow and initialized to the default value for field's defined types. </returns>
    public ExpandoTableRow NewRow()
    {
        // The row is not added to Rows here. Columns stay editable until the row is passed to
        // Rows.Add.
        return new ExpandoTableRow(CreateExpando(), this);
    }

    /// <summary>
    /// Helper function to created an expanded object from the columns collection. 
    /// </summary>
    private ExpandoObject CreateExpando()
    {
        var retValue = new ExpandoObject();
        // The field names of the new row are fixed here from the columns present now. A column
        // added later is not added to rows already created.
        var expanded = (IDictionary<string, object?>)retValue;
        foreach (var column in Columns)
        {
            // Each field starts at whatever GetDefaultValue returns for the column type. Column
            // names are unique because of the check in the column Add method, so this Add does not
            // hit a duplicate key.
            expanded.Add(column.ColumnName!, column.ColumnType!.GetDefaultValue());
        }
        return retValue;
    }
    #region CollectionChanged

    /// <summary>
    /// CollectionChanged event is raised when rows are added or removed. This is an INotifyCollectionEvent interface
    /// for consumption throughout Xamarin.Forms. 
    /// </summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public IEnumerator<ExpandoObject> GetEnumerator()
    {
        return new ExpandoTableEnumerator(this);
    }

    /// <summary>
    /// internally accessible method to raise collection changed and make sure any listeners 
    /// are notified of changes in the Table. 
    /// </summary>
    /// <param name="action">Action performed</param>
    /// <param name="changed">Rows affected by the action</param>
    internal void RaiseCollectionChanged(NotifyCollectionChangedAction action, ExpandoTableRow? changed = null)
    {
        RaiseCollectionChanged(action, changed, -1);
    }

    private void RaiseCollectionChanged(NotifyCollectionChangedAction action, ExpandoTableRow? changed, int index)
    {
        // For Reset, changed must stay null, because this event-args constructor rejects a changed
        // item for that action.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changed?.Expando, index));
    }

    #endregion
    #region TableEnumeration
    /// <summary>
    /// Utility class to wrap the row into an enumerator. 
    /// </summary>
    private class ExpandoTableEnumerator : ReferencesTable, IEnumerator<ExpandoObject>
    {
        private int _currentRow;
        private bool _firstTime = true;

        internal ExpandoTableEnumerator(ExpandoTable table) : base(table)
        {
        }

        public bool MoveNext()
        {
            // Rows.Count is read on every call, so rows added or removed mid-loop are not
            // detected. An empty table stops here on the first call.
            if (_currentRow >= Table!.Rows.Count)
            {
                return false;
            }

            // The first successful call leaves the position at row 0 without advancing. Later
            // calls move forward one row, so a table with 3 rows yields indexes 0, 1 and 2, then
            // false.
            if (_firstTime)
            {
                _firstTime = false;
                return true;
            }
            if ((_currentRow + 1) >= Table!.Rows.Count)
            {
                return false;
            }

            _currentRow++;
            return true;
        }

        public void Reset()
        {
            _currentRow = 0;
            _firstTime = true;
        }
        /// <summary>
        /// Reads the row by position at access time, so an insert before the current row shifts
        /// what Current returns.
        /// </summary>
        public ExpandoObject Current => Table!.Rows[_currentRow].Expando;

        object IEnumerator.Current => Current;
        public void Dispose()
        {
            // Only the position is reset here, while the first-call flag keeps its state.
            _currentRow = 0;
        }
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    #endregion

    #region Table

    public class ExpandoTableRow : ReferencesTable
    {
        /// <summary>
        /// It is usually preferable to avoid directly accessing the Expando property, rather access
        /// the containing table to load and retrieve values. 
        /// </summary>
        public ExpandoObject Expando { get; }

        public ExpandoTableRow(ExpandoObject expando, ExpandoTable table) : base(table)
        {
            Expando = expando;
        }

        private IDictionary<string, object?> Expanded => Expando;

        /// <summary>
        /// Indexer based access using an index to load and retrieve values from the table.  
        /// </summary>
        /// <param name="i">Zero based index corresponding to the column collection</param>
        public object? this[int i]
        {
            // Maps the column position to its name. Getting a name the row lacks throws
            // KeyNotFoundException, while setting it adds the field to this row only.
            get { return Expanded[Table!.Columns[i].ColumnName!]; }
            set { Expanded[Table!.Columns[i].ColumnName!] = value; }
        }

        /// <summary>
        /// Indexer based access using a column name to load and retrieve values from the table.  
        /// </summary>
        /// <param name="columnName">Name of the column being looked up</param>
        public object? this[string columnName]
        {
            // A name that is not a column still works on set and adds a field to this row alone,
            // which leaves the rows with different sets of fields.
            get { return Expanded[columnName]; }
            set { Expanded[columnName] = value; }
        }

        /// <summary>
        /// Indexer based access using a column reference to load and retrieve values from the table.  
        /// </summary>
        public object? this[ExpandoTableColumn column]
        {
            get { return Expanded[column.ColumnName!]; }
            set { Expanded[column.ColumnName!] = value; }
        }

    }


    /// <summary>
    /// Wrapper class that carries an internal owning reference to the ExpandoTable
    /// </summary>
    public abstract class ReferencesTable
    {
        /// <summary>
        /// The table is held weakly, so a row or collection kept on its own does not keep its table
        /// alive. Once the table is collected, Table is null and the members that dereference it
        /// with ! throw.
        /// </summary>
        private readonly WeakReference _tableReference;

        /// <summary>
        /// This getter is used internally to reference into the owning table. 
        /// </summary>
        public ExpandoTable? Table => _tableReference.Target as ExpandoTable;

        /// <summary>
        /// Internal access only constructor. This enables us
        /// to use the collections within the enclosing class for updating and notification
        /// events. 
        /// </summary>
        internal ReferencesTable(ExpandoTable table)
        {
            _tableReference = new WeakReference(table);
        }
    }

    /// <summary>
    /// Defines a column in the collection
    /// </summary>
    public class ExpandoTableColumn
    {
        /// <summary>
        /// Default constructor to allow object initializers to be used for
        /// construction.
        /// </summary>
        public ExpandoTableColumn()
        {
        }

        /// <param name="columnName">Name of the column being constructed</param>
        /// <param name="columnType">Type of the column being constructed</param>
        public ExpandoTableColumn(string? columnName, Type? columnType)
        {
            ColumnName = columnName;
            ColumnType = columnType;
        }

        /// <summary>
        /// The name of the column, used when referencing values in the table. 
        /// </summary>
        public string? ColumnName { get; set; }

        /// <summary>
        /// The type of the column. References the .NET type of the column. Only a limited number 
        /// of types are supported. 
        /// </summary>
        public Type? ColumnType { get; set; }
    }


    /// <summary>
    /// Collection of columns implemented in a custom fashion to make sure
    /// we can control all the behaviors during the setup phase. 
    /// </summary>
    public class ExpandoTableColumnCollection : ReferencesTable, ICollection<ExpandoTableColumn>
    {
        private readonly List<ExpandoTableColumn> _columns = new();

        internal ExpandoTableColumnCollection(ExpandoTable table) : base(table)
        {
        }

        /// <summary>
        /// Retrieves the Column at the provided index. 
        /// </summary>
        public ExpandoTableColumn this[int i] => _columns[i];

        /// <summary>
        /// Used to create and add a column to the collection by specifying the name and type of the column.  
        /// </summary>
        /// <param name="columnName">Name of the column being added. </param>
        /// <param name="type">The type of the column to be added. </param>
        public ExpandoTableColumn Add(string columnName, Type type)
        {
            var newColumn = new ExpandoTableColumn { ColumnName = columnName, ColumnType = type };
            Add(newColumn);
            return newColumn;

        }

        /// <summary>
        /// Enumerator support to iterate the collection using for...each
        /// </summary>
        public IEnumerator<ExpandoTableColumn> GetEnumerator()
        {
            return _columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Used to predefine the ColumnDefinitions in an ExpandoTable object.  
        /// </summary>
        /// <param name="column">The column being added. </param>
        public void Add(ExpandoTableColumn column)
        {
            // Runs before the duplicate check, so a locked table throws even for a name it already
            // has.
            CheckMutability();

            // Do NOT allow adding the same column twice
            if (_columns.Select(c => c.ColumnName).Contains(column?.ColumnName)) return;

            _columns.Add(column);
        }

        public void Clear()
        {
            CheckMutability();
            _columns.Clear();
        }

        public bool Contains(ExpandoTableColumn column) => _columns.Contains(column);

        public void CopyTo(ExpandoTableColumn[] array, int arrayIndex)
        {
            // There's no way to do this and be able to guarantee stability of index access. 
            throw new NotSupportedException();
        }

        public bool Remove(ExpandoTableColumn column)
        {
            CheckMutability();
            return _columns.Remove(column);
        }

        private void CheckMutability()
        {
            if (IsReadOnly)
            {
                // ReadOnlyException comes from System.Data and is also thrown by Clear and Remove.
                throw new ReadOnlyException("To avoid a jagged table columns cannot be edited after rows have been added to the table.");
            }
        }

        public int Count => _columns.Count;
        /// <summary>
        /// Columns are locked only while rows exist. Clearing every row makes them editable again.
        /// </summary>
        public bool IsReadOnly => Table!.HasRows;
    }
    /// <summary>
    /// Collection of items into a table that we can interact with and databind to, etc.
    /// Uses ExpandoTable object internally as a backing store. 
    /// </summary>
    public class ExpandoTableRowCollection : ReferencesTable, ICollection<ExpandoTableRow>
    {
        /// <summary>
        /// Use the internal list of rows for the supporting collection. 
        /// </summary>
        private readonly List<ExpandoTableRow> _rows = new();

        internal ExpandoTableRowCollection(ExpandoTable table) : base(table)
        {
        }

        #region Collection  Support

        public IEnumerator<ExpandoTableRow> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds a row to the table, raising a collection changed event on the table itself.
        /// Any bound listeners will be notified of the change. 
        /// </summary>
        public void Add(ExpandoTableRow row)
        {
            // The row is not checked against this table's columns or owner, so a row from another
            // table is accepted as it is.
            _rows.Add(row);
            Table!.RaiseCollectionChanged(NotifyCollectionChangedAction.Add, row, _rows.Count - 1);
        }

        public void Clear()
        {
            _rows.Clear();
            // Reset carries no row, so listeners have to reread the whole table.
            Table!.RaiseCollectionChanged(NotifyCollectionChangedAction.Reset);
        }

        public bool Contains(ExpandoTableRow row) => _rows.Contains(row);

        public void CopyTo(ExpandoTableRow[] array, int arrayIndex)
        {
            // Unnecessary for an expando array. The interface requirement is vestigial. Not implemented. 
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes a row from the collection, and if successful raises a collection changed
        /// event on the table to notify any bound assets that changes have occurred. 
        /// </summary>
        /// <param name="row">The ExpandoTableRow being removed from the table.</param>
        /// <returns>True if the row is found and removed. False otherwise.</returns>
        public bool Remove(ExpandoTableRow row)
        {
            var index = _rows.IndexOf(row);
            var retValue = _rows.Remove(row);
            // The event is raised only when the row was actually found, so removing a row that is
            // not present stays silent.
            if (retValue)
            {
                Table!.RaiseCollectionChanged(NotifyCollectionChangedAction.Remove, row, index);
            }
            return retValue;
        }

        /// <summary>
        /// Inserts the row into the specified position in the table. 
        /// </summary>
        /// <param name="index">The 0 based zeroth index at which the row should be added. </param>
        /// <param name="row">The row to be inserted into the collection. </param>
        public void Insert(int index, ExpandoTableRow row)
        {
            _rows.Insert(index, row);
            // Raised as Add with the position, so listeners learn which row arrived and where
            // it was inserted.
            Table!.RaiseCollectionChanged(NotifyCollectionChangedAction.Add, row, index);
        }

        /// <summary>
        /// Convenience method matching the method signature to other data sources.
        /// </summary>
        public void InsertAt(ExpandoTableRow row, int index)
        {
            Insert(index, row);
        }

        public int Count => _rows.Count;

        /// <summary>
        /// Since all additions are allowed to a collection
        /// this is explicitly false. 
        /// </summary>
        public bool IsReadOnly => false;

        /// <summary>
        /// Allows index based access to the rows in the collection.
        /// </summary>
        public ExpandoTableRow this[int i] => _rows[i];

        #endregion


    }

    #endregion

}
