using SyvaRel.Views;

namespace SyvaRel
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Registering these routes lets pages be pushed by name with Shell navigation. Each
            // route string is the class name, so renaming a page class also changes its route.
            Routing.RegisterRoute(nameof(INDataPage), typeof(INDataPage));
            Routing.RegisterRoute(nameof(TeploCalcPage), typeof(TeploCalcPage));
            Routing.RegisterRoute(nameof(AlgoritmsPage), typeof(AlgoritmsPage));
            Routing.RegisterRoute(nameof(GrafikArxivPage), typeof(GrafikArxivPage));
            Routing.RegisterRoute(nameof(GrafikPage), typeof(GrafikPage));
            Routing.RegisterRoute(nameof(ArxivPageLoad), typeof(ArxivPageLoad));
            Routing.RegisterRoute(nameof(ArxivPageShow), typeof(ArxivPageShow));
            Routing.RegisterRoute(nameof(ParamColdWaterPage), typeof(ParamColdWaterPage));
        }
    }
}
