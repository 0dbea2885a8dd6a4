/*
 * Pairs a grid cell with a caller-supplied action, and RedrawGrid runs that action so whoever
 * receives the pair can refresh the grid.
 */
using System;
using Telerik.XamarinForms.DataGrid;

namespace CyvoTro.Freedom.Views.Controls
{
    internal class CellEditPayload
    {
        private readonly Action _redrawAction;

        public CellEditPayload(DataGridCellInfo cell, Action redrawAction)
        {
            Cell = cell;
            _redrawAction = redrawAction;
        }

        public DataGridCellInfo Cell { get; }

        public void RedrawGrid()
        {
            // The constructor stores the action unchecked, so a null one fails only here.
            _redrawAction.Invoke();
        }
    }
}
