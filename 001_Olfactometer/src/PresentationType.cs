/*
 * Flags enum with distinct bit values, so the members combine: Blank | Sample gives 3.
 */
using System;

namespace Olfactometer
{
	[Flags]
	public enum PresentationType
	{
		Blank = 1,
		Sample = 2,
		Reference = 4
	}

}
