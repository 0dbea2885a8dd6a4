#pragma warning disable 1591

namespace Freedom.Droid {
  /// <summary>
  ///  Helper class which bundles all resource identifiers.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.99")]
  public partial class Resource {
    public partial class Layout {
      public const int Tabbar = 0x7f0b0000;
      public const int Toolbar = 0x7f0b0001;
    }
    
    public partial class Mipmap {
      public const int ic_launcher = 0x7f0c0000;
    }
    
    public partial class String {
      public const int app_name = 0x7f0f0000;
    }
    
    /// <summary>
    ///  Helper class which bundles all resource identifiers assigned to values/styles.xml
    /// </summary>
    public partial class Style {
      public const int MainTheme = 0x7f100000;
      public const int Theme_Splash = 0x7f100001;
      
      static Style() {
        global::Android.Runtime.ResourceIdManager.UpdateIdValues();
      }
      
      private Style() {
      }
    }
    
  }
}
#pragma warning restore 1591
