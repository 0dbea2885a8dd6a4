/*
 * Runs a yes/no checklist dialog. OnDialogOpened turns the incoming checklist entries into
 * answerable items, and each item calls back into OkCommand's can-execute check whenever it is
 * answered. OK stays disabled until every item has an answer. It then closes with "Result" set to
 * the true string only if every answer matches its expected value, and to the false string
 * otherwise. Cancel closes with the localized cancel text instead. Yes and No on each item are
 * kept as opposites of one answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models.Safety;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    class AttemptChecklistDialogViewModel : BindableBase, IDialogAware
    {
        public DelegateCommand OkCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public AttemptChecklistDialogViewModel()
        {
            OkCommand = new DelegateCommand(() =>
            {
                // Every item must be answered and correct. For example, three items with one wrong
                // answer give No, which is sent as "False".
                ButtonResult result = Items.All(i => i.Answer == i.CorrectAnswer && i.HasAnswered)
                    ? ButtonResult.OK
                    : ButtonResult.No;
                RequestClose?.Invoke(new DialogParameters()
                {
                    {"Result", result == ButtonResult.OK ? Boolean.TrueString : Boolean.FalseString}
                });
            }, () => (Items != null && Items.All(i => i.HasAnswered)));
            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogParameters() { { "Result", AppResources.Cancel } });
            });
            // This must run after OkCommand is created, because the Items setter calls
            // OkCommand.RaiseCanExecuteChanged.
            Items = new List<SimpleMaintenanceCheckListItem>();
        }

        public event Action<IDialogParameters> RequestClose;

        List<SimpleMaintenanceCheckListItem> _items;
        public List<SimpleMaintenanceCheckListItem> Items
        {
            get => _items;
            set
            {
                SetProperty(ref _items, value);
                // Re-checks OK whenever the whole list is replaced, since the can-execute result
                // depends on the new items.
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Missing parameters or a missing key leave the empty list from the constructor in
            // place.
            if (parameters == null || !parameters.TryGetValue("ChecklistItems", out List<SimpleMaintenanceChecklist> checklistItems))
            {
                return;
            }

            Items = checklistItems.Select(i => new SimpleMaintenanceCheckListItem()
            {
                Question = i.Question,
                CorrectAnswer = i.CorrectAnswer,
                OnAnsweredAction = OkCommand.RaiseCanExecuteChanged
            }).ToList();
        }

        public class SimpleMaintenanceCheckListItem : BindableBase
        {
            public string Question { get; set; }
            public bool CorrectAnswer { get; set; }

            /// <summary>
            /// The Yes and No setters call this with no null check, so it must be set before either
            /// is assigned.
            /// </summary>
            public Action OnAnsweredAction { get; set; }

            public bool HasAnswered { get; private set; }
            /// <summary>
            /// Mirrors Yes, so an unanswered item reads as false.
            /// </summary>
            public bool Answer
            {
                get { return Yes; }
            }

            bool _yes;
            public bool Yes
            {
                get => _yes;
                set
                {
                    HasAnswered = true;
                    // Writes the opposite field first and raises No's change, so both bound
                    // controls update. After Yes = true, No is false.
                    SetProperty(ref _no, !value, nameof(No));
                    SetProperty(ref _yes, value);
                    OnAnsweredAction();
                }
            }
            bool _no;
            public bool No
            {
                get => _no;
                set
                {
                    HasAnswered = true;
                    SetProperty(ref _yes, !value, nameof(Yes));
                    SetProperty(ref _no, value);
                    OnAnsweredAction();
                }
            }
        }
    }
}
