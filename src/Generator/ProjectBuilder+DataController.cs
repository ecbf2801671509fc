using System;

namespace VelsaLia.Generator
{
	/// <summary>
	/// What the data controller tools ask of the builder.
	/// </summary>
	public partial class ProjectBuilder : IDisposable
	{
		/// <summary>
		/// Style sheets are compiled with debugging information in development mode.
		/// </summary>
		public bool EnableDebugging
		{
			get { return DevelopmentMode; }
		}
	}
}
