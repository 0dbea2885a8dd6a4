/*
 * Keeps a plan component's stored consent statuses in step with the page's view model. The
 * constructor subscribes to PropertyChanged. When Tag becomes non-blank, the component for the
 * current plan, location and tag is loaded, its consent statuses are set from the binding context,
 * TemplateChanged is raised and the component is saved. A Status change only raises
 * TemplateChanged if the component exists.
 */
using System;
using Freedom.Core.Domain;
using Freedom.Services;
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentDetailsPage : ContentPage
    {
        /// <summary>
        /// Returns null when the binding context is not a ComponentDetailsPageViewModel.
        /// </summary>
        public ComponentDetailsPageViewModel ViewModel => BindingContext as ComponentDetailsPageViewModel;

        public ComponentDetailsPage()
        {
            // The handler below attaches to the binding context as it stands after this call, so a
            // context assigned later gets no subscription.
            InitializeComponent();

            (BindingContext as ComponentDetailsPageViewModel).PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(ViewModel.Tag))
                {
                    // A null or blank tag skips the lookup, so clearing the tag saves nothing.
                    if (!string.IsNullOrWhiteSpace(ViewModel.Tag))
                    {
                        var component = (BindingContext as ComponentDetailsPageViewModel).UnitOfWork.Plans.GetComponent(
                            ViewModel.CurrentPlan, ViewModel.CurrentLocation,
                            ViewModel.Tag);
                        if (component != null)
                        {
                            var consentStatuses = BindingContext as ConsentStatusModel;
                            // With no existing statuses the object itself is assigned; otherwise
                            // the four fields are copied into the component's own instance.
                            if (component.ConsentStatuses == null)
                                component.ConsentStatuses = consentStatuses;
                            else
                            {
                                component.ConsentStatuses.AVOConsentStatus =
                                    consentStatuses.AVOConsentStatus;
                                component.ConsentStatuses.M21ConsentStatus =
                                    consentStatuses.M21ConsentStatus;
                                component.ConsentStatuses.NodelessConsentStatus =
                                    consentStatuses.NodelessConsentStatus;
                                component.ConsentStatuses.M21PlusAVOConsentStatus =
                                    consentStatuses.M21PlusAVOConsentStatus;
                            }

                            (BindingContext as ComponentDetailsPageViewModel).TemplateChanged?.Invoke(sender, EventArgs.Empty);
                            (BindingContext as ComponentDetailsPageViewModel).UnitOfWork.Plans.SaveComponent(
                                ViewModel.CurrentPlan, ViewModel.CurrentLocation, component);
                        }
                    }
                }
                else if(args.PropertyName == nameof(ViewModel.Status))
                {
                    // Unlike the Tag branch, this lookup runs even when the tag is blank, and
                    // nothing is saved here.
                    var component = (BindingContext as ComponentDetailsPageViewModel).UnitOfWork.Plans.GetComponent(
                        ViewModel.CurrentPlan, ViewModel.CurrentLocation,
                        ViewModel.Tag);
                    if (component != null)
                    {
                        (BindingContext as ComponentDetailsPageViewModel).TemplateChanged?.Invoke(sender, EventArgs.Empty);
                    }
                }
            };
        }
    }
}
