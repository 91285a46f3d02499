/*
 * Holds one shared Computer object that gives the program registry access.
 */
using Microsoft.VisualBasic.Devices;

namespace WebUpdateT.My
{
	internal static class MyProject
	{
		internal static readonly Computer Computer = new Computer();
	}
}
