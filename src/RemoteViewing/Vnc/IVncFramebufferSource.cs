namespace RemoteViewing.Vnc
{
	/// <summary>
	/// A source of framebuffer snapshots; each Capture call returns one frame.
	/// </summary>
	public interface IVncFramebufferSource
	{
		int ScaledownFactor { get; set; }
		VncFramebuffer Capture();
	}
}
