using System.Windows;

namespace ElroVio.Helpers;

/// <summary>
/// Alt bar taşlarının ekran dışına çıkıp butona tıklanamaz hale gelmesini önlemek için üst sınır uygular.
/// </summary>
public static class WindowChromeFit
{
	private const double EdgePadding = 40;
	private const double AbsoluteFloorMinWidth = 680;
	private const double AbsoluteFloorMinHeight = 460;

	public static void ClampMinSizeToPrimaryWorkArea(Window window, double designMinWidth, double designMinHeight)
	{
		var wa = SystemParameters.WorkArea;
		// A design minimum shrinks to the work area less 40 px, but the cap never drops below
		// 680×460; a 1366×728 work area gives 1326×688.
		var maxAllowedW = Math.Max(AbsoluteFloorMinWidth, wa.Width - EdgePadding);
		var maxAllowedH = Math.Max(AbsoluteFloorMinHeight, wa.Height - EdgePadding);
		window.MinWidth = Math.Min(designMinWidth, maxAllowedW);
		window.MinHeight = Math.Min(designMinHeight, maxAllowedH);
	}
}
