namespace MeldeRa.Properties
{
	// The 32- and 64-bit 7-Zip libraries embedded from Resources.resx.
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new global::System.Resources.ResourceManager("MeldeRa.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static byte[] _7z
		{
			get { return (byte[])ResourceManager.GetObject("_7z"); }
		}

		internal static byte[] _7z64
		{
			get { return (byte[])ResourceManager.GetObject("_7z64"); }
		}
	}
}
