namespace RemoteViewing.Vnc
{
	/// <summary>
	/// One capture of a framebuffer: 32 bits a pixel in B, G, R, X byte order, rows top down, no padding.
	/// </summary>
	public class VncFramebuffer
	{
		public VncFramebuffer(string name, int width, int height)
		{
			Name = name;
			Width = width;
			Height = height;
			Buffer = new byte[width * height * 4];
		}

		public string Name { get; }
		public int Width { get; }
		public int Height { get; }
		public int Stride => Width * 4;
		public byte[] Buffer { get; }
	}
}
