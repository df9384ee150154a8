// Stand-in for what the WinUI XAML compiler generates for App.xaml (InitializeComponent, the
// IXamlMetadataProvider members App declares, and Program.Main). The XAML compiler cannot run off
// Windows, so CydaNo.App.csproj compiles this folder in its place there, and only there; it lets the
// build type-check the code-behind against the real WinUI API. On Windows the real compiler runs.
#nullable enable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;

namespace CydaNo.App
{
    partial class App
    {
        private bool _contentLoaded;
        private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _provider;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/App.xaml"), ComponentResourceLocation.Application);
        }

        // The generated provider also describes the app's own types; this stand-in answers for
        // the WinUI controls only.
        private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Provider =>
            _provider ??= new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

        public IXamlType GetXamlType(System.Type type) => Provider.GetXamlType(type);

        public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);

        public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();
    }

    static class Program
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(p =>
            {
                var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
    }
}
