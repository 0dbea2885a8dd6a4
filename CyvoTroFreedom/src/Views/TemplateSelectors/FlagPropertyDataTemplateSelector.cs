/*
 * Picks the Xamarin.Forms template for each flag property item, giving lookup property view models
 * LookupTemplate and every other item TextTemplate.
 */
using CyvoTro.Freedom.ViewModels.SmartFlag;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.TemplateSelectors
{
    public class FlagPropertyDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { get; set; }
        public DataTemplate LookupTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The check also matches subclasses, and a null item fails it and gets TextTemplate.
            if (item is FlagLookupPropertyViewModel)
            {
                return LookupTemplate;
            }
            return TextTemplate;
        }
    }
}
