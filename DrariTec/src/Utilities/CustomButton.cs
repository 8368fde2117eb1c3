/*
 * A Button subclass that adds no behaviour; its constructor is empty.
 */
using Microsoft.Maui.Graphics;

namespace DrariTec.Utilities
{
	public class CustomButton : Button
	{
		public CustomButton()
		{


		}

	
	}
}
