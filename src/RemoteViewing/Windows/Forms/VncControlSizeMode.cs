using RemoteViewing.Vnc;
using System.Windows.Forms;

namespace RemoteViewing.Windows.Forms
{
	/// <summary>
	/// Ways of fitting the remote image into the control's area.
	/// </summary>
	public enum VncControlSizeMode
	{
		Clip,
		Stretch,
		AutoSize,
		Center,
		Zoom
	}
}
