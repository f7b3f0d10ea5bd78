namespace Cinema_Guard;

public partial class App
{
#if DISABLE_XAML_GENERATED_MAIN
    /// <summary>
    /// Creates the application for Program's XamlGeneratedMain. The XAML compiler writes its own Main,
    /// which makes the App itself, only when DISABLE_XAML_GENERATED_MAIN is not defined.
    /// </summary>
    internal static void XamlGeneratedCreateApplicationInstance() => _ = new App();
#endif
}
