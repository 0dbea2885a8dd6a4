/*
 * Wraps a component header as one list row. It shows the component's tag, location, route sequence
 * and a text status built from the component's state and its open inspection reasons. SetStatus
 * derives both the Status text and three mutually exclusive flags (leaking, repaired, passing) for
 * the view. The constructor runs it once, and SetReasons runs it again after swapping the reason
 * list. The tour id list is fixed at construction, while the reasons can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels
{
    public class ComponentListItemViewModel : BindableBase
    {
        public ComponentHeader Component { get; }
        public string Tag { get { return Component.Tag; } }
        public string LUnit { get { return Component.LocationUnit.Code; } }
        public string LocationDescription { get { return Component.LocationDescription; } }
        public decimal Sequence { get { return Component.RouteSequence; } }

        private string _status;
        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value); }
        }

        public bool IsTourComplete
        {
            get
            {
                // The tour counts as complete when no inspection reason belongs to one of the
                // given tours. An empty reason list therefore yields true.
                return !_reasons.Any(r => _tourIds.Contains(r.TourId));
            }
        }

        public bool IsRepaired
        {
            get { return _isRepaired; }
            set { SetProperty(ref _isRepaired, value); }
        }

        public bool IsLeaking
        {
            get { return _isLeaking; }
            set { SetProperty(ref _isLeaking, value); }
        }

        public bool IsPassing
        {
            get { return _isPassing; }
            set { SetProperty(ref _isPassing, value); }
        }

        private bool _isRepaired, _isLeaking, _isPassing;
        private List<InspectionWhy> _reasons;
        private readonly List<Guid> _tourIds;

        public ComponentListItemViewModel(ComponentHeader component, List<InspectionWhy> reasons, List<Guid> tourIds)
        {
            _reasons = reasons;
            _tourIds = tourIds;
            Component = component;

            SetStatus();
        }

        public void SetStatus()
        {
            // The flags are cleared first so that a recompute after new reasons or a changed
            // component never leaves a flag set from the previous run.
            IsLeaking = false;
            IsPassing = false;
            IsRepaired = false;
            var status = "";

            // New takes precedence over Edited, so at most one of the two labels is added.
            if (Component.IsNew)
            {
                status += Resources.AppResources.New.ToUpper() + "  ";
            }
            else if (Component.IsEdited)
            {
                status += Resources.AppResources.Edited.ToUpper() + "  ";
            }

            // Only one outcome is chosen, in the order leaking, repaired, then passed. Passed
            // needs a complete tour, so a leaking component never also shows as passing.
            if (Component.IsLeaking)
            {
                status += Resources.AppResources.Leaking.ToUpper() + "  ";
                IsLeaking = true;
            }
            else if (Component.IsRepaired)
            {
                status += Resources.AppResources.Repaired.ToUpper() + "  ";
                IsRepaired = true;
            }
            else if (IsTourComplete)
            {
                status += Resources.AppResources.Passed.ToUpper() + "  ";
                IsPassing = true;
            }

            // Ready is added whenever reasons remain for the tours. An edited component that is
            // not leaking or repaired with pending reasons becomes "EDITED  READY".
            if (!IsTourComplete)
            {
                status += Resources.AppResources.Ready.ToUpper() + "  ";
            }

            // Each label adds two trailing spaces, and Trim removes the final pair. A component
            // with no labels gets an empty status.
            Status = status.Trim();
        }

        public override string ToString()
        {
            return Tag + " - " + Status;
        }

        /// <summary>
        /// Replaces the reason list and recomputes the status. A list that has just changed is then
        /// reflected in Status and in the three flags.
        /// </summary>
        public void SetReasons(List<InspectionWhy> reasons)
        {
            _reasons = reasons;
            SetStatus();
        }
    }
}
