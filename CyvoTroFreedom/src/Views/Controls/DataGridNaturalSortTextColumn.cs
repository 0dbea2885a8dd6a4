/*
 * Makes a Telerik grid text column sort by its bound property through a NaturalComparer with
 * default options, instead of the column's stock sort descriptor.
 */
using System.Collections.Generic;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataGrid;
using Cyvotro.Common.Util;

namespace CyvoTro.Freedom.Views.Controls
{
    class DataGridNaturalSortTextColumn : DataGridTextColumn
    {
        protected override SortDescriptorBase CreateSortDescriptor()
        {
            // Sorting keys on the column's own PropertyName, so rows order by the same value the
            // column shows.
            var retval = new PropertySortDescriptor
            {
                PropertyName = PropertyName,
            };
            retval.Comparer = new NaturalComparer(NaturalComparerOptions.Default);

            return retval;
        }
    }
}
