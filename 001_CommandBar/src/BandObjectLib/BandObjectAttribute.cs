using System;

namespace BandObjectLib
{
	/// <summary>
	/// Where a band object is offered to its host.
	/// </summary>
	[Flags]
	public enum BandObjectStyle : uint
	{
		/// <summary>Explorer's horizontal bar.</summary>
		Horizontal = 1,
		/// <summary>The browser's toolbar list.</summary>
		ExplorerToolbar = 2
	}

	/// <summary>
	/// Names a band object, for its host's title and for its registration.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class BandObjectAttribute : Attribute
	{
		public BandObjectAttribute(string name, BandObjectStyle style)
		{
			Name = name;
			Style = style;
		}

		public string Name { get; private set; }
		public BandObjectStyle Style { get; private set; }
		public string HelpText { get; set; }
	}
}
