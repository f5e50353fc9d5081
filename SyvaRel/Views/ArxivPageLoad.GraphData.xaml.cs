/*
 * Declares a private sealed partial class nested inside the ArxivPageLoad page; here it holds only
 * an empty constructor.
 */
using Microsoft.Maui.Controls;

using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Maui;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace SyvaRel.Views
{
    public partial class ArxivPageLoad : ContentPage
    {
        private sealed partial class GraphData
        {
            /// <summary>
            /// The constructor has an empty body, so creating an instance runs no setup logic.
            /// </summary>
            public GraphData()
            {
            }
        }
    }
}
