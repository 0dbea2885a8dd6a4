using Prism.Services;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Extensions {
    /// <summary>
    /// This handles IParameter extensions that must be used within Freedom for platform specificity
    /// </summary>
    static class NavigationParameterExtensions {
        /// <summary>
        /// Casts parameters to the type specified, in case an IDialogParameters object was returned
        /// from Android.  It will create a new datatype of the specified type and pass the values over
        /// otherwise it will return parameters implicitly cast to that type.
        /// </summary>
        /// <typeparam name="TTargetType">Target Type</typeparam>
        /// <param name="parameters">Navigation parameters</param>
        /// <returns>Target parameter type that matches TTargetType</returns>
        public static TTargetType As<TTargetType>(this IDialogParameters parameters) where TTargetType : IDialogParameters, new() {
            TTargetType DialogParamsTargetType;

            //If the types are already the same, just cast it and return it
            if (parameters is TTargetType) {
                // The same instance is returned, so later changes to the result also affect the
                // caller's parameters.
                DialogParamsTargetType = (TTargetType)parameters;
                return DialogParamsTargetType;
            }

            //If the types are different, we must use a different IParameters implementation because of an android bug
            DialogParamsTargetType = new TTargetType();

            //Copy parameters from one to the other
            foreach (var param in parameters) {
                DialogParamsTargetType.Add(param.Key, param.Value);
            }

            return DialogParamsTargetType;
        }
    }
}
