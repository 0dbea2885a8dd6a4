using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.Util
{
    public static class LocalizationExtensions
    {
        /// <summary>
        /// Shows the "&lt;None&gt;" entries of a lookup list in the app's language; their Code stays
        /// "&lt;None&gt;". A null list is left alone.
        /// </summary>
        public static void LocalizeNone<T>(this List<T> items) where T : ILookupItem
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (item != null && item.Code == ILookupItem.NoneLabel)
                {
                    item.DisplayValue = $"<{AppResources.None}>";
                }
            }
        }
    }
}
