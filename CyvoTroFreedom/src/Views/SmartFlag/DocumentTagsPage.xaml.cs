/*
 * Builds the data grid's columns at runtime from the view model's tag table and reports cell
 * selections back to the view model. The page subscribes to property changes of the first matching
 * binding context. Whenever TagTable changes, it adds a text column for each table column not yet
 * shown, skipping columns whose property is named Latitude, Longitude or Flag, and then binds the
 * table as the grid's items. Selecting a cell passes that row and its column header to EditField.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.DataGrid;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.SmartFlag;
using CyvoTro.Freedom.Util;
using Prism.Commands;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.Views.SmartFlag
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentTagsPage : ContentPage
    {
        /// <summary>
        /// Set once the handler is attached, so a later binding context is never subscribed and the
        /// first view model stays in use.
        /// </summary>
        private bool _registered;
        private DocumentTagsPageViewModel _viewModel;
        public DocumentTagsPage()
        {
            BindingContextChanged += DocumentTagsPage_BindingContextChanged;

            InitializeComponent();
        }

        private void DocumentTagsPage_BindingContextChanged(object sender, EventArgs e)
        {
            var vm = BindingContext as DocumentTagsPageViewModel;

            if (vm != null && !_registered)
            {
                _viewModel = vm;
                vm.PropertyChanged += Vm_PropertyChanged;
                _registered = true;
            }
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_viewModel.TagTable))
            {
                // If the table exists but has no columns, neither branch runs and the grid keeps
                // its previous items source.
                if (_viewModel.TagTable != null && _viewModel.TagTable.Columns.Any())
                {
                    foreach (var column in _viewModel.TagTable.Columns)
                    {
                        // Table columns are matched to properties by label, not by name.
                        var prop = _viewModel.Properties.FirstOrDefault(p => p.Label == column.ColumnName);
                        if (prop != null && (prop.Name == "Latitude" || prop.Name == "Longitude" || prop.Name == "Flag"))
                            continue;
                        // The check uses the header text the new column would get, so "Completed"
                        // is looked up as the localized Status header. Existing columns are never
                        // removed or re-added.
                        if(ComponentGrid.Columns.All(c => c.HeaderText != (column.ColumnName == "Completed" ? AppResources.Status : column.ColumnName)))
                        {
                            // A column is hidden when FlagHasProperty is true for it, unless it is
                            // the location description column.
                            var gridCol = new DataGridTextColumn()
                            {
                                HeaderText = column.ColumnName == "Completed" ? AppResources.Status : column.ColumnName,
                                PropertyName = column.ColumnName,
                                IsVisible = !_viewModel.FlagHasProperty(column.ColumnName) || column.ColumnName == _viewModel.LocationDescriptionLabel,
                                CellContentStyle = new DataGridTextCellStyle
                                {
                                    TextMargin = new Thickness(15),
                                    TextColor = Color.FromRgb(38, 38, 38),
                                },
                            };
                            this.ComponentGrid.Columns.Add(gridCol);
                        }
                    }
                    this.ComponentGrid.ItemsSource = _viewModel.TagTable;
                }
                else if(_viewModel.TagTable == null)
                {
                    this.ComponentGrid.ItemsSource = null;
                }
            }
        }

        private void RadDataGrid_OnSelectionChanged(object sender, DataGridSelectionChangedEventArgs e)
        {
            foreach (var item in e.AddedItems)
            {
                // The row is passed as a dictionary together with the header text, so the
                // Completed column reports the localized Status text, not "Completed".
                if (item is DataGridCellInfo cell)
                {
                    (this.BindingContext as DocumentTagsPageViewModel)?.EditField(cell.Item as IDictionary<string, object>, cell.Column.HeaderText);
                }
            }
        }
    }
}
