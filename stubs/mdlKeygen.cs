// Stand-in for the registration key generator, whose algorithm is not part of this project.
// It makes no key: Generate returns "" for every serial, so no stored REGKEY ever matches
// and the licence check always refuses.
namespace WebUpdateT
{
	internal sealed class mdlKeygen
	{
		public static string Generate(string sSerialKey)
		{
			return "";
		}
	}
}
