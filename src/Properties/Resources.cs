namespace GangWriter.Properties
{
	/// <summary>
	/// The images of Resources.resx that the form reads by name.
	/// </summary>
	internal class Resources
	{
		static System.Resources.ResourceManager resourceMan =
			new System.Resources.ResourceManager("GangWriter.Properties.Resources", typeof(Resources).Assembly);

		internal static System.Drawing.Bitmap GangWriter_S
		{
			get { return (System.Drawing.Bitmap)resourceMan.GetObject("GangWriter_S"); }
		}
	}
}
