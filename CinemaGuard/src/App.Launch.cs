namespace Cinema_Guard;

public partial class App
{
    /// <summary>Creates the application for Program's XamlGeneratedMain (Program.cs has Main, so the XAML compiler writes none).</summary>
    internal static void XamlGeneratedCreateApplicationInstance() => _ = new App();
}
