using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace SampleBars
{
	/// <summary>
	/// Turns visual styles on for the band's controls while the band lives.
	/// </summary>
	public class EnableVS
	{
		public EnableVS()
		{
			Application.EnableVisualStyles();
			Application.VisualStyleState = VisualStyleState.ClientAndNonClientAreasEnabled;
		}

		public void DisableVS()
		{
			Application.VisualStyleState = VisualStyleState.NoneEnabled;
		}
	}
}
