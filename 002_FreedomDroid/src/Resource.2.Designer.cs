#pragma warning disable 1591

namespace Freedom.Droid {
  /// <summary>
  ///  Helper class which bundles all resource identifiers.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.99")]
  public partial class Resource {
    /// <summary>
    ///  Helper class which bundles all resource identifiers assigned to values/styles.xml
    /// </summary>
    public partial class Style {
      static Style() {
        global::Android.Runtime.ResourceIdManager.UpdateIdValues();
      }
      
      private Style() {
      }
    }
    
  }
}
#pragma warning restore 1591
