/*
 * GetSafeValue returns defaultValue when parameters is null, the key is absent, or the stored
 * value is null or not a T; otherwise it returns the typed value.
 */
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Extensions
{
    public static class DialogParametersExtensions
    {
        public static T GetSafeValue<T>(this IDialogParameters parameters, string name, T defaultValue = default)  
        {
            if (parameters == null || !parameters.ContainsKey(name)) return defaultValue;
            var value = parameters[name];
            return value != null && value is T typed ? typed : defaultValue;  
        }
    }
}
